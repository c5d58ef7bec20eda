// Stand-in for Unity's runtime services: Time, Debug, Application, Screen, Input (fed by the
// player's commands), PlayerPrefs (a file under persistentDataPath), Resources (files of
// src/Resources/ copied beside the game), TextAsset, SceneManager (the start's scene builders),
// JsonUtility (System.Text.Json over public fields) and XRSettings.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_last_real;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static int captureFramerate { get; set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void NextFrame()
        {
            var now = s_clock.Elapsed.TotalSeconds;
            var real = frameCount == 0 ? 0f : (float)(now - s_last_real);
            s_last_real = now;
            unscaledDeltaTime = captureFramerate > 0 ? 1f / captureFramerate : Mathf.Min(real, maximumDeltaTime);
            deltaTime = unscaledDeltaTime * timeScale;
            unscaledTime += unscaledDeltaTime;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            captureFramerate = 0;
        }
    }

    public static class Debug
    {
        static readonly object s_lock = new object();
        static void Write(string text)
        {
            lock (s_lock) Console.WriteLine(text);
        }
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        /// <summary>
        /// The context object is ignored here, whereas in the Unity Editor it marks the object the
        /// message belongs to.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogError(object message) => Write("Error: " + message);
        public static void LogException(Exception e) => Write("Exception: " + e);
        /// <summary>
        /// Draws nothing in this stub, whereas Unity draws the line in the Scene view while gizmos
        /// are shown.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depth_test = true) { }
    }

    public static class Application
    {
        static string Folder(string variable, string fallback)
        {
            var path = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(path)) path = Path.Combine(Directory.GetCurrentDirectory(), fallback);
            Directory.CreateDirectory(path);
            return path;
        }
        /// <summary>Setting UNITY_PERSISTENT_DATA_PATH; default ./userdata.</summary>
        public static string persistentDataPath => Folder("UNITY_PERSISTENT_DATA_PATH", "userdata");
        /// <summary>Setting UNITY_DATA_PATH; default ./gamedata.</summary>
        public static string dataPath => Folder("UNITY_DATA_PATH", "gamedata");
        public static void Quit() => Engine.s_quit = true;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed, settable value here, whereas Unity reports the real window size and
        /// doesn't let its width and height be set.
        /// </summary>
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Keys and mouse, fed by the player's commands (key, mouse).</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool down)> s_pending = new List<(KeyCode, bool)>();

        public static Vector3 mousePosition { get; private set; }
        /// <summary>
        /// Always zero here, whereas Unity gives the mouse wheel's movement during the frame.
        /// </summary>
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => true;
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        /// <summary>
        /// Nothing in this stub ever sets this, so it stays empty, whereas Unity gives the
        /// characters typed during the frame.
        /// </summary>
        public static string inputString { get; private set; } = "";

        /// <summary>The start: a key goes down on the next frame (and up on the one after for a press).</summary>
        public static void QueueKey(KeyCode key, bool down) { lock (s_pending) s_pending.Add((key, down)); }
        public static void SetMousePosition(Vector2 position) => mousePosition = new Vector3(position.x, position.y, 0f);

        internal static void NextFrame()
        {
            s_down.Clear();
            s_up.Clear();
            lock (s_pending)
            {
                var applied = new HashSet<KeyCode>();
                foreach (var p in s_pending.ToList())
                {
                    // One change per key a frame, so a press lasts at least one frame.
                    if (!applied.Add(p.key)) continue;
                    s_pending.Remove(p);
                    if (p.down && s_held.Add(p.key)) s_down.Add(p.key);
                    if (!p.down && s_held.Remove(p.key)) s_up.Add(p.key);
                }
            }
        }

        internal static void Reset() { s_held.Clear(); s_down.Clear(); s_up.Clear(); lock (s_pending) s_pending.Clear(); }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// Every axis reads zero in this stub, whereas Unity reads the named axis from the Input
        /// Manager and throws on a name that isn't set up there.
        /// </summary>
        public static float GetAxis(string axis) => 0f;
        public static float GetAxisRaw(string axis) => 0f;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> s_values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, JsonElement> Values()
        {
            if (s_values == null)
                s_values = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) : new Dictionary<string, JsonElement>();
            return s_values;
        }
        static void Put(string key, object value) => Values()[key] = JsonSerializer.SerializeToElement(value);

        public static void SetInt(string key, int value) => Put(key, value);
        public static void SetFloat(string key, float value) => Put(key, value);
        public static void SetString(string key, string value) => Put(key, value);
        public static int GetInt(string key, int default_value = 0) => Values().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : default_value;
        public static float GetFloat(string key, float default_value = 0f) => Values().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : default_value;
        public static string GetString(string key, string default_value = "") => Values().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : default_value;
        public static bool HasKey(string key) => Values().ContainsKey(key);
        public static void DeleteKey(string key) => Values().Remove(key);
        public static void DeleteAll() => Values().Clear();
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values()));
        /// <summary>The start: forget what was read, so that the file is read again (a new run).</summary>
        public static void Reload() => s_values = null;
    }

    public class TextAsset : Object
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }
        public byte[] bytes => m_bytes;
        public string text => Encoding.UTF8.GetString(m_bytes);
    }

    /// <summary>Loads from the Resources folder beside the game (src/Resources/ copied at build), by name without extension.</summary>
    public static class Resources
    {
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static string FindFile(string path)
        {
            var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(path);
            return Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            var file = FindFile(path);
            if (file == null) return null;
            var bytes = File.ReadAllBytes(file);
            Object asset;
            if (typeof(Texture).IsAssignableFrom(type) || typeof(Sprite) == type)
            {
                var tex = new Texture2D(2, 2);
                tex.LoadImage(bytes);
                asset = type == typeof(Sprite) ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : tex;
            }
            else asset = new TextAsset(bytes);
            asset.name = Path.GetFileNameWithoutExtension(file);
            return asset;
        }
        /// <summary>
        /// Unloads nothing and returns an operation that is already done, whereas Unity frees the
        /// assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    /// <summary>System.Text.Json over the public fields of [Serializable] classes.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// System.Text.Json also writes public properties and skips private [SerializeField]
        /// fields, whereas Unity's serializer writes serialized fields only.
        /// </summary>
        public static string ToJson(object obj, bool pretty) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions(s_options) { WriteIndented = pretty });
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonSerializer.Deserialize(json, type, s_options);
        }
        /// <summary>
        /// Every public field is replaced from a freshly read object, so a field missing from the
        /// JSON gets its default, whereas Unity leaves such fields as they were.
        /// </summary>
        public static void FromJsonOverwrite(string json, object target)
        {
            var source = FromJson(json, target.GetType());
            foreach (var f in target.GetType().GetFields()) f.SetValue(target, f.GetValue(source));
        }
    }

    namespace XR
    {
        public static class XRSettings
        {
            public static bool enabled => false;
        }
    }

    namespace SceneManagement
    {
        public enum LoadSceneMode { Single, Additive }

        public struct Scene
        {
            internal string m_name;
            public string name => m_name;
            public int rootCount => m_name == null ? 0 : GetRootGameObjects().Length;
            public GameObject[] GetRootGameObjects() => m_name == null ? new GameObject[0] : PlayerLoop.RootObjects().ToArray();
        }

        /// <summary>Scenes are the start's scene builders (PlayerLoop.RegisterScene); a load happens at the end of the frame.</summary>
        public static class SceneManager
        {
            public static Scene GetActiveScene() => new Scene { m_name = Engine.s_active_scene };
            public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
            /// <summary>
            /// The mode is ignored, so an Additive load replaces the scene just as Single does,
            /// whereas Unity keeps the scenes already open.
            /// </summary>
            public static void LoadScene(string name, LoadSceneMode mode) => Engine.s_pending_scene = name;
            public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
            public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
            {
                var op = new AsyncOperation();
                Engine.s_pending_scene = name;
                Engine.s_scene_loaded += op.Complete;
                return op;
            }
        }
    }
}
