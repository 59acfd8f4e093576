// Stand-in for the Unity engine's AnimationCurve: keys with linear interpolation between them.
using System;
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] k;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys { get { return (Keyframe[])k.Clone(); } set { k = (value ?? new Keyframe[0]).OrderBy(x => x.time).ToArray(); } }
        public int length { get { return k.Length; } }

        /// <summary>
        /// Draws straight lines between keys and ignores both tangents, unlike Unity, whose curve
        /// bends with them.
        /// </summary>
        public float Evaluate(float time)
        {
            if (k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
                if (time <= k[i].time)
                {
                    float span = k[i].time - k[i - 1].time;
                    return span <= 0 ? k[i].value : k[i - 1].value + (k[i].value - k[i - 1].value) * (time - k[i - 1].time) / span;
                }
            return k[k.Length - 1].value;
        }
    }
}
