// Stand-in for the Unity engine (not Unity's code): time, application, logging, player preferences,
// quality and system information, inert profiling/Android/event types, and the attributes src/ uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Quad }
    public enum Space { Self = 1 }
    public enum RuntimeInitializeLoadType { SubsystemRegistration = 4 }

    // Game time advances by a fixed 1/60 s a frame, so runs repeat; realtimeSinceStartup is the real clock.
    public static class Time
    {
        const float Step = 1f / 60f;
        static readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();

        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Counts from the last Reset and stays 0 until one has run, whereas Unity counts from
        /// application start.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        internal static void Reset() { time = 0f; frameCount = 0; clock.Restart(); }
        internal static void Advance() { frameCount++; time = (float)(frameCount / 60.0); }
    }

    public static class Application
    {
        internal static bool quitting;
        internal static int exitCode;

        public static bool isPlaying => true;
        public static bool isMobilePlatform => InputDevice.Mobile;
        /// <summary>
        /// Always true here, whereas Unity reports true only when the player was started with
        /// -batchmode.
        /// </summary>
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string path = Path.Combine(root.Length > 0 ? root : Path.GetTempPath(), "Ember");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // The loop ends after the current frame; the first Quit's code is the one returned.
        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (quitting) return;
            quitting = true;
            Application.exitCode = exitCode;
        }

        internal static void Reset() { quitting = false; exitCode = 0; targetFrameRate = -1; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    // Kept in playerprefs.json under Application.persistentDataPath, written on every Set and Save.
    public static class PlayerPrefs
    {
        static Dictionary<string, Dictionary<string, string>> store;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, Dictionary<string, string>> Store => store ??= Read();

        internal static void Reload() => store = Read();

        static Dictionary<string, Dictionary<string, string>> Read()
        {
            try
            {
                if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, Dictionary<string, string>>();
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs file ignored: " + e.Message); }
            return new Dictionary<string, Dictionary<string, string>>();
        }

        static bool TryGet(string kind, string key, out string value)
        {
            value = null;
            return Store.TryGetValue(kind, out Dictionary<string, string> values) && values.TryGetValue(key, out value);
        }

        static void Set(string kind, string key, string value)
        {
            foreach (Dictionary<string, string> values in Store.Values) values.Remove(key);
            if (!Store.TryGetValue(kind, out Dictionary<string, string> list)) Store[kind] = list = new Dictionary<string, string>();
            list[key] = value;
            Save();
        }

        public static int GetInt(string key, int defaultValue) => TryGet("int", key, out string v) ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key, float defaultValue) => TryGet("float", key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        public static string GetString(string key, string defaultValue) => TryGet("string", key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Set("int", key, value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set("float", key, value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set("string", key, value);
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Store, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static class QualitySettings
    {
        /// <summary>
        /// These six names are fixed here, whereas Unity takes the quality level names from the
        /// project's quality settings.
        /// </summary>
        static readonly string[] levels = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static string[] names => (string[])levels.Clone();
        public static int vSyncCount { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
        public static float shadowDistance { get; set; }
        public static int shadowCascades { get; set; }

        /// <summary>
        /// Does nothing here. Unity switches to the given level and applies its settings, such as
        /// vSyncCount and shadows.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }

        internal static void Reset()
        {
            vSyncCount = 1; shadows = ShadowQuality.All;
            shadowResolution = ShadowResolution.High; shadowDistance = 150f; shadowCascades = 4;
        }

        static QualitySettings() => Reset();
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Reports the memory available to the .NET garbage collector, in megabytes. This can be
        /// lower than the machine's physical memory, which is what Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public struct FrameTiming
    {
        public double gpuFrameTime;
    }

    // No GPU here: no timings are ever available.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    // Android's Java bridge does not exist here; callers catch the exception.
    public class AndroidJavaObject : IDisposable
    {
        internal AndroidJavaObject() { }
        public T CallStatic<T>(string methodName, params object[] args) => throw new PlatformNotSupportedException("AndroidJavaObject is only available on Android");
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) => throw new PlatformNotSupportedException("AndroidJavaClass " + className + " is only available on Android");
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    public sealed class DisallowMultipleComponent : Attribute { }
    public sealed class ExecuteAlways : Attribute { }
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class HideInInspector : Attribute { }
    public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        /// <summary>
        /// Does nothing, since this stub keeps no listeners. Unity calls every registered listener.
        /// </summary>
        public void Invoke() { }
    }

    public class UnityEvent<T0> { }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>
        /// Always 0 here. Unity reports the bytes its memory manager has allocated, and reserved in
        /// the method below.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => 0;
        public static long GetTotalReservedMemoryLong() => 0;
    }
}

namespace UnityEngine.Rendering
{
    public static class SplashScreen
    {
        public static bool isFinished => true;
    }
}
