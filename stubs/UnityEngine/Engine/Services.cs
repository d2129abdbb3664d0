// Stand-in for Unity's engine services: Debug (console), Application, PlayerPrefs (a JSON file), Resources (JSON beside the program), settings statics, enums and attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }
    public enum StackTraceLogType { None }
    public enum RuntimePlatform { LinuxPlayer = 13 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }
    public enum CursorLockMode { None, Locked }
    public enum FullScreenMode { FullScreenWindow, Windowed }
    public enum ShadowQuality { Disable, All }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, LowerRight }
    public enum FontStyle { Normal, Italic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public static class Debug
    {
#if DEBUG
        public static bool isDebugBuild => true;
#else
        public static bool isDebugBuild => false;
#endif

        /// <summary>The message as given, as Unity's player log writes it.</summary>
        private static void Write(object message) => Console.WriteLine(message?.ToString() ?? "Null");

        public static void Log(object message) => Write(message);
        public static void Log(object message, Object context) => Write(message);
        public static void LogWarning(object message) => Write(message);
        public static void LogWarning(object message, Object context) => Write(message);
        public static void LogError(object message) => Write(message);
        public static void LogError(object message, Object context) => Write(message);
        public static void LogException(Exception exception) => Write(exception);
        public static void LogException(Exception exception, Object context) => Write(exception);
    }

    public static class Application
    {
        private static bool quitInProgress;

        public static string version => "0.1.0";
        public static string unityVersion => "6000.0.0f1 (stand-in)";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>HOTEL_TOGETHER_DATA if set, else ~/.local/share/HotelTogether (created).</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("HOTEL_TOGETHER_DATA");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "HotelTogether");
                }

                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Stand-in only: set once Quit has been called; the player ends its loop when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Stand-in only: the exit code given to Quit.</summary>
        public static int ExitCode { get; private set; }

        public static event Func<bool> wantsToQuit;

        public static void Quit() => Quit(0);

        /// <summary>Asks wantsToQuit (any false cancels); then sends OnApplicationQuit to live scripts, saves PlayerPrefs and sets QuitRequested.</summary>
        public static void Quit(int exitCode)
        {
            if (quitInProgress || QuitRequested) return;
            if (wantsToQuit != null)
            {
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                {
                    if (!ask()) return;
                }
            }

            ExitCode = exitCode;
            quitInProgress = true;
            try
            {
                foreach (var b in Engine.Find<MonoBehaviour>(true).ToList()) Messages.Call(b, Messages.Of(b.GetType()).OnApplicationQuit);
                PlayerPrefs.Save();
            }
            finally
            {
                quitInProgress = false;
                QuitRequested = true;
            }
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static readonly object gate = new object();

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return values;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                    foreach (var p in doc.RootElement.GetProperty("ints").EnumerateObject()) values[p.Name] = p.Value.GetInt32();
                    foreach (var p in doc.RootElement.GetProperty("floats").EnumerateObject()) values[p.Name] = p.Value.GetSingle();
                    foreach (var p in doc.RootElement.GetProperty("strings").EnumerateObject()) values[p.Name] = p.Value.GetString();
                }
                catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is InvalidOperationException || e is FormatException)
                {
                    Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message);
                }

                return values;
            }
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        private static void Set(string key, object value)
        {
            lock (gate) Values[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);

        public static void DeleteKey(string key)
        {
            lock (gate) Values.Remove(key);
        }

        /// <summary>Writes every key to PlayerPrefs.json in Application.persistentDataPath.</summary>
        public static void Save()
        {
            lock (gate)
            {
                var doc = new Dictionary<string, Dictionary<string, object>>
                {
                    ["ints"] = Values.Where(p => p.Value is int).ToDictionary(p => p.Key, p => p.Value),
                    ["floats"] = Values.Where(p => p.Value is float).ToDictionary(p => p.Key, p => p.Value),
                    ["strings"] = Values.Where(p => p.Value is string).ToDictionary(p => p.Key, p => p.Value),
                };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        internal static void Unload()
        {
            lock (gate) values = null;
        }
    }

    public static class Resources
    {
        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Reads Resources/&lt;path&gt;.json beside the program into a new T; null if missing.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Root, path + ".json");
            return File.Exists(file) ? (T)Read(file, typeof(T)) : null;
        }

        private static Object Read(string file, Type type)
        {
            var obj = (Object)JsonUtility.FromJson(File.ReadAllText(file), type);
            if (obj != null) obj.name = Path.GetFileNameWithoutExtension(file);
            return obj;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class QualitySettings
    {
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int level = 3;

        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);

        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int pixelLightCount { get; set; } = 4;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution[] resolutions { get; } =
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    // ---- attributes ----

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) => this.tooltip = tooltip;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        public readonly int minLines;
        public readonly int maxLines;

        public TextAreaAttribute() : this(3, 3) { }

        public TextAreaAttribute(int minLines, int maxLines)
        {
            this.minLines = minLines;
            this.maxLines = maxLines;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; set; }
    }
}
