// Stand-in for the Unity engine's SystemInfo: answers from the machine this runs on.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static string id;

        public static string deviceUniqueIdentifier
        {
            get
            {
                if (id == null)
                {
                    string seed = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName + Environment.UserName;
                    id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
                }
                return id;
            }
        }

        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceModel { get { return "PC"; } }
        public static DeviceType deviceType { get { return DeviceType.Desktop; } }
        public static string operatingSystem { get { return RuntimeInformation.OSDescription + (Environment.Is64BitOperatingSystem ? " 64bit" : ""); } }
        /// <summary>
        /// Always Null here, as if there were no graphics device, while the engine reports the
        /// graphics API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
    }
}
