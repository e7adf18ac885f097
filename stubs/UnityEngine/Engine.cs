// Part of the engine stand-in (stands in for Unity): time, preferences, screen, quality, the
// application, the log, resources, JSON and screenshots.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine;

public static class Time
{
    static readonly Stopwatch clock = Stopwatch.StartNew();
    internal static double offset;
    public static float realtimeSinceStartup => (float)(clock.Elapsed.TotalSeconds + offset);
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void BeginFrame()
    {
        float now = realtimeSinceStartup;
        unscaledDeltaTime = frameCount == 0 ? 0f : now - unscaledTime;
        unscaledTime = now;
        frameCount++;
    }
}

public static class PlayerPrefs
{
    sealed class Store
    {
        public Dictionary<string, int> ints { get; set; } = new();
        public Dictionary<string, float> floats { get; set; } = new();
        public Dictionary<string, string> strings { get; set; } = new();
    }

    static Store store;
    /// <summary>
    /// Preferences live in one JSON file that Save writes, unlike Unity, which keeps them in
    /// platform stores such as the Windows registry.
    /// </summary>
    static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

    static Store Data
    {
        get
        {
            if (store != null) return store;
            try { store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null; }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable: " + e.Message); }
            return store ??= new Store();
        }
    }

    static void Remove(string key) { Data.ints.Remove(key); Data.floats.Remove(key); Data.strings.Remove(key); }
    public static bool HasKey(string key) => Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);
    public static void DeleteKey(string key) => Remove(key);
    public static int GetInt(string key, int defaultValue = 0) => Data.ints.TryGetValue(key, out int v) ? v : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => Data.floats.TryGetValue(key, out float v) ? v : defaultValue;
    public static string GetString(string key, string defaultValue = "") => Data.strings.TryGetValue(key, out string v) ? v : defaultValue;
    public static void SetInt(string key, int value) { Remove(key); Data.ints[key] = value; }
    public static void SetFloat(string key, float value) { Remove(key); Data.floats[key] = value; }
    public static void SetString(string key, string value) { Remove(key); Data.strings[key] = value; }

    public static void Save()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Data));
    }
}

public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

public static class Screen
{
    /// <summary>
    /// The size starts at a fixed 1920 by 1080 and changes only through SetResolution, unlike
    /// Unity, where these report the actual window or display size.
    /// </summary>
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    public static bool fullScreen
    {
        get => fullScreenMode != FullScreenMode.Windowed;
        set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
    }

    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
    {
        // The new size takes effect at once here, whereas Unity applies a resolution change only
        // after the current frame finishes.
        Screen.width = width;
        Screen.height = height;
        fullScreenMode = fullscreenMode;
    }
}

public static class QualitySettings
{
    static int level = 2;
    /// <summary>
    /// The list is always these three names, unlike Unity, where it comes from the project's
    /// quality settings. SetQualityLevel also ignores applyExpensiveChanges and clamps the index.
    /// </summary>
    public static string[] names => new[] { "Low", "Medium", "High" };
    public static int GetQualityLevel() => level;
    public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Math.Clamp(index, 0, names.Length - 1);
}

public static class Application
{
    /// <summary>
    /// The path is read from an environment variable or a fixed folder under the user profile,
    /// unlike Unity, which builds it from the company and product names.
    /// </summary>
    public static string persistentDataPath =>
        Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is { Length: > 0 } path ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "mmo-client");

    // The player loop ends after the current frame.
    public static void Quit(int exitCode = 0)
    {
        StandIn.Player.QuitRequested = true;
        StandIn.Player.ExitCode = exitCode;
    }
}

public static class Debug
{
    public static void Log(object message) => System.Console.Out.WriteLine("[log] " + message);
    public static void LogWarning(object message) => System.Console.Error.WriteLine("[warning] " + message);
    public static void LogError(object message) => System.Console.Error.WriteLine("[error] " + message);
    public static void LogException(Exception exception) => System.Console.Error.WriteLine("[exception] " + exception);
}

public static class Resources
{
    static readonly Dictionary<(string, Type), Object> loaded = new();

    // A blank asset wherever a placeholder file `path.*` exists under Assets/Resources.
    public static T Load<T>(string path) where T : Object
    {
        if (loaded.TryGetValue((path, typeof(T)), out Object cached)) return (T)cached;
        string file = Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", path);
        string directory = Path.GetDirectoryName(file), name = Path.GetFileName(file);
        if (!Directory.Exists(directory) || Directory.GetFiles(directory, name + ".*").Length == 0) return null;
        Object asset;
        if (typeof(T) == typeof(GameObject))
        {
            var prefab = new GameObject(name, false);
            var child = new GameObject(name + " mesh", false);
            child.transform.SetParent(prefab.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            child.AddComponent<MeshRenderer>();
            asset = prefab;
        }
        else if (typeof(T) == typeof(Material)) asset = new Material(Shader.Find("Standard"));
        else asset = (Object)Activator.CreateInstance(typeof(T), true);
        asset.name = name;
        return (T)(loaded[(path, typeof(T))] = asset);
    }
}

public static class ScreenCapture
{
    // The display is text: the picture of the visible UI is written to the file.
    public static void CaptureScreenshot(string filename) => File.WriteAllText(filename, StandIn.Console.Picture());
}

// Public fields (and [SerializeField] ones) of [Serializable] classes, and arrays.
public static class JsonUtility
{
    static readonly JsonSerializerOptions escaping = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string ToJson(object obj)
    {
        if (obj == null) return "";
        var sb = new StringBuilder();
        Write(sb, obj.GetType(), obj);
        return sb.ToString();
    }

    public static T FromJson<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return default;
        using JsonDocument document = JsonDocument.Parse(json);
        return (T)Read(document.RootElement, typeof(T));
    }

    static IEnumerable<FieldInfo> Fields(Type type)
    {
        foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (!f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                yield return f;
    }

    /// <summary>
    /// Nested class fields are written whatever attributes their class has, unlike Unity, which
    /// skips fields whose class lacks [Serializable]. A List&lt;T&gt; field comes out as {} because
    /// List has no public fields, where Unity writes an array.
    /// </summary>
    static void Write(StringBuilder sb, Type type, object value)
    {
        if (type == typeof(string)) sb.Append(JsonSerializer.Serialize((string)value ?? "", escaping));
        else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
        else if (type == typeof(float)) sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
        else if (type.IsPrimitive) sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        else if (type.IsArray)
        {
            sb.Append('[');
            int i = 0;
            if (value != null)
                foreach (object item in (Array)value) { if (i++ > 0) sb.Append(','); Write(sb, type.GetElementType(), item); }
            sb.Append(']');
        }
        else
        {
            value ??= Activator.CreateInstance(type, true);
            sb.Append('{');
            int i = 0;
            foreach (FieldInfo f in Fields(type))
            {
                if (i++ > 0) sb.Append(',');
                sb.Append(JsonSerializer.Serialize(f.Name, escaping)).Append(':');
                Write(sb, f.FieldType, f.GetValue(value));
            }
            sb.Append('}');
        }
    }

    static object Read(JsonElement e, Type type)
    {
        if (e.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type == typeof(string)) return e.GetString();
        if (type == typeof(bool)) return e.GetBoolean();
        if (type == typeof(float)) return e.GetSingle();
        if (type.IsPrimitive) return Convert.ChangeType(e.GetDecimal(), type, CultureInfo.InvariantCulture);
        if (type.IsArray)
        {
            var items = Array.CreateInstance(type.GetElementType(), e.GetArrayLength());
            int i = 0;
            foreach (JsonElement item in e.EnumerateArray()) items.SetValue(Read(item, type.GetElementType()), i++);
            return items;
        }
        object result = Activator.CreateInstance(type, true);
        foreach (FieldInfo f in Fields(type))
            if (e.TryGetProperty(f.Name, out JsonElement field)) f.SetValue(result, Read(field, f.FieldType));
        return result;
    }
}
