// Stand-in for UnityEngine's Debug (log), Screen, SystemInfo, Profiler and UnityEngine.Assertions.
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Debug
    {
        internal static TextWriter log;
        static readonly object gate = new object();
        public static bool isDebugBuild => Settings.DebugBuild;

        internal static void Write(string kind, object message, Object context)
        {
            string line = "[" + kind + "] " + (message ?? "Null") + (context is null ? "" : " (" + context.name + ")");
            lock (gate)
            {
                var w = log ?? Console.Error;
                w.WriteLine(line);
                w.Flush();
            }
        }
        public static void Log(object message) => Write("Log", message, null);
        public static void LogWarning(object message) => Write("Warning", message, null);
        public static void LogError(object message) => Write("Error", message, null);
        public static void LogError(object message, Object context) => Write("Error", message, context);
        public static void LogException(Exception exception) => Write("Exception", exception, null);
    }

    public static class Screen
    {
        internal static int w = 1024, h = 768;
        public static int width => w;
        public static int height => h;
        public static bool fullScreen { get; set; }
        public static bool showCursor { set { } }
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[]
        {
            R(1024, 768), R(1152, 864), R(1280, 800), R(1280, 960), R(1280, 1024), R(1366, 768), R(1440, 900), R(1600, 900), R(1680, 1050), R(1920, 1080), R(1920, 1200),
        };
        static Resolution R(int width, int height) => new Resolution { width = width, height = height };
        public static void SetResolution(int width, int height, bool full) { w = Math.Max(1, width); h = Math.Max(1, height); fullScreen = full; }
        internal static void Reset() { w = 1024; h = 768; fullScreen = false; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType
        {
            get
            {
                try
                {
                    if (File.Exists("/proc/cpuinfo"))
                        foreach (var line in File.ReadLines("/proc/cpuinfo"))
                            if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
                }
                catch (Exception) { }
                return RuntimeInformation.ProcessArchitecture.ToString();
            }
        }
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Stand-in renderer (no graphics)";
        public static string graphicsDeviceVendor => "none";
        public static string graphicsDeviceVersion => "none";
        public static int graphicsDeviceID => 0;
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsPixelFillrate => -1;
        public static int graphicsMemorySize => 0;
        public static bool supportsShadows => false;
        public static bool supportsImageEffects => false;
        public static bool supportsRenderTextures => false;
        public static string deviceModel => RuntimeInformation.OSArchitecture + " " + Environment.MachineName;
        public static int graphicsShaderLevel => 0;
        public static string deviceUniqueIdentifier => Environment.MachineName + "-" + Environment.UserName;
    }

    public static class Profiler
    {
        public static uint GetTotalAllocatedMemory() => (uint)Math.Min(uint.MaxValue, GC.GetTotalMemory(false));
    }
}

// GalaxyAtWarAnalytics.cs imports the namespace and calls nothing in it.
namespace UnityEngine.Assertions
{
    public static class Assert { }
}
