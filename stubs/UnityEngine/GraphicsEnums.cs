// Stand-in for the Unity engine's graphics enums (CameraClearFlags, TextureFormat, DeviceType).
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, PVRTC_RGB4 = 32 }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }
}
