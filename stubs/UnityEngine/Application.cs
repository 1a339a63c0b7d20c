// Stand-in for UnityEngine's Application, Screen, SystemInfo, PlayerPrefs, Resources and Profiler (Unity can't be had here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Application
    {
        /// <summary>
        /// These are fixed values here, whatever the command line or window. Unity reports batch
        /// mode when run with -batchmode, and focus as the window gains or loses it.
        /// </summary>
        public static bool isBatchMode => false;

        public static bool isFocused => true;

        public static int targetFrameRate { get; set; } = -1;

        public static string unityVersion => "6000.0.0f1";

        public static string version => "0.220.5";
    }

    public static partial class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public static partial class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in device (nothing is drawn)";

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;

        public static int maxTextureSize => 16384;

        public static int processorCount => Environment.ProcessorCount;

        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public static partial class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(StandIn.DataPath, "PlayerPrefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null && loadedFrom == FilePath) return values;
                loadedFrom = FilePath;
                values = new Dictionary<string, string>();
                if (File.Exists(loadedFrom))
                {
                    foreach (string line in File.ReadAllLines(loadedFrom))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[Uri.UnescapeDataString(line.Substring(0, tab))] = Uri.UnescapeDataString(line.Substring(tab + 1));
                    }
                }
                return values;
            }
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        }

        public static void SetFloat(string key, float value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;

        private static void Set(string key, string value)
        {
            Values[key] = value;
            // Every set writes the whole file at once here. Unity keeps changes in memory until
            // Save or quit.
            Save();
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> kv in Values) lines.Add(Uri.EscapeDataString(kv.Key) + "\t" + Uri.EscapeDataString(kv.Value));
            Directory.CreateDirectory(StandIn.DataPath);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> builtins = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in StandIn.FindAll(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        // A built-in resource is a plain named instance of the asked type, made once per path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtins.TryGetValue(typeof(T).FullName + "/" + path, out Object o) || !o)
            {
                // A blank new object of the asked type stands in here. Unity returns its real
                // built-in asset.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                builtins[typeof(T).FullName + "/" + path] = o;
            }
            return (T)o;
        }
    }
}

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);

        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().TotalCommittedBytes;
    }
}
