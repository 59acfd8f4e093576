// Stand-in for AVPro Video's MediaPlayer: keeps whether a video is open (nothing is played).
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    public class MediaPlayer : MonoBehaviour
    {
        public string m_VideoPath = string.Empty;
        public bool isOpen;

        public void CloseVideo()
        {
            isOpen = false;
            m_VideoPath = string.Empty;
        }
    }
}
