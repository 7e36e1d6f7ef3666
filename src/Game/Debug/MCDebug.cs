using System;
using System.IO;
using UnityEngine;

namespace MCDebug
{
    public class LoggerChannel
    {
    }

    public class RegisterInDebugMenuAttribute : Attribute
    {
    }

    public static class Manager
    {
        public static void Start()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(Logger.LogFilePath, string.Empty);
        }
    }

    public static class Logger
    {
        internal static string LogFilePath { get { return Path.Combine(Application.persistentDataPath, "log.txt"); } }

        public static void LogInfo<T>(string message) where T : LoggerChannel
        {
            Debug.Log("[" + typeof(T).Name + "] " + message);
        }

        public static void LogWarning<T>(string message) where T : LoggerChannel
        {
            Debug.LogWarning("[" + typeof(T).Name + "] " + message);
        }

        public static void LogError<T>(string message) where T : LoggerChannel
        {
            Debug.LogError("[" + typeof(T).Name + "] " + message);
        }

        public static void LogWarning(string message)
        {
            Debug.LogWarning(message);
        }

        public static void LogError(string message)
        {
            Debug.LogError(message);
        }

        public static void Assert(string message)
        {
            Debug.LogError("Assertion failed: " + message);
        }

        public static void LogFileRaw(string line)
        {
            File.AppendAllText(LogFilePath, line + "\n");
        }
    }
}
