// Stand-in for the Unity engine: Application, Screen, PlayerPrefs (in memory), SystemInfo, QualitySettings.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false; // a game client with a window, not a batch server
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Data");
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-stand-in");
        public static string version => "1.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName => "Game";
        public static string companyName => "Company";
        public static string identifier => "com.company.game";
        /// <summary>
        /// Only Windows or Linux is reported, so macOS also gives LinuxPlayer here.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Quit only sets Stub.Quitting in this stub, while Unity's ends the player.
        /// </summary>
        public static void Quit() => Stub.Quitting = true;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        internal static void RaiseLog(string condition, LogType type) { logMessageReceived?.Invoke(condition, "", type); logMessageReceivedThreaded?.Invoke(condition, "", type); }
        public static void Quit(int exitCode) => Stub.Quitting = true;
        public static void OpenURL(string url) { }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_values[key] = value;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static void DeleteKey(string key) => s_values.Remove(key);
        public static void DeleteAll() => s_values.Clear();
        /// <summary>
        /// Save does nothing, so values live only in memory and are lost at exit, unlike Unity,
        /// which writes them to disk.
        /// </summary>
        public static void Save() { }
    }
}
