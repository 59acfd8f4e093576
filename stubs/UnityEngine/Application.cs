// Stand-in for the Unity engine's Application (paths under one settable root folder, log events).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        public static string rootFolder = Path.Combine(Path.GetTempPath(), "Program");

        public static string persistentDataPath { get { return Folder("persistent"); } }
        public static string dataPath { get { return Folder("data"); } }
        public static string temporaryCachePath { get { return Folder("cache"); } }
        public static string streamingAssetsPath { get { return Folder(Path.Combine("data", "StreamingAssets")); } }

        /// <summary>
        /// Always LinuxPlayer, whatever machine runs the code; Unity reports the platform it is
        /// really running on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static bool isEditor { get { return false; } }
        public static string version { get; set; } = "1.0";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static bool runInBackground { get; set; }

        /// <summary>
        /// Only prints the address, where Unity opens it in the system's browser.
        /// </summary>
        public static void OpenURL(string url) { Console.Out.WriteLine("OpenURL: " + url); }
        /// <summary>
        /// Only sets a flag that stops RunFrames, where Unity's player shuts itself down.
        /// </summary>
        public static void Quit() { EngineLoop.quitRequested = true; }

        static string Folder(string sub)
        {
            string path = Path.GetFullPath(Path.Combine(rootFolder, sub));
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23,
        Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30,
        SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36, Turkish = 37,
        Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42, Hungarian = 18
    }
}
