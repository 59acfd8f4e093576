// Stand-in for the Unity engine's ScreenCapture: the screen shows nothing, so the shots are blank images of Screen's size.
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            int s = superSize < 1 ? 1 : superSize;
            File.WriteAllBytes(filename, new Texture2D(Screen.width * s, Screen.height * s).EncodeToPNG());
        }
    }
}
