// Stand-in for AVPro Movie Capture's CaptureBase: keeps the capture state and names the file; no frames are encoded (the file is left empty).
using System;
using System.IO;
using UnityEngine;

namespace RenderHeads.Media.AVProMovieCapture
{
    public class CaptureBase : MonoBehaviour
    {
        public bool _useMediaFoundationH264 = true;
        public int _codecIndex = -1;
        public string _outputFolderPath;
        bool capturing;

        public string LastFilePath { get; private set; }

        public bool IsCapturing()
        {
            return capturing;
        }

        public void StartCapture()
        {
            string folder = string.IsNullOrEmpty(_outputFolderPath) ? Application.temporaryCachePath : _outputFolderPath;
            Directory.CreateDirectory(folder);
            LastFilePath = Path.Combine(folder, "MovieCapture_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp4");
            capturing = true;
        }

        public void StopCapture()
        {
            if (capturing)
            {
                File.WriteAllBytes(LastFilePath, new byte[0]);
            }
            capturing = false;
        }
    }
}
