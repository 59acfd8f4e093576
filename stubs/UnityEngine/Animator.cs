// Stand-in for the Unity engine's Animator: keeps the state played and the parameters set, nothing animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        AnimationClip clip;
        public float speed = 1f;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // Makes a fresh clip named after the state, where Unity would report the clip that the
            // state actually plays.
            clip = new AnimationClip();
            clip.name = stateName;
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) { Play(stateName, layer); }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = clip, weight = 1f } };
        }

        T Get<T>(string name) { return parameters.TryGetValue(name, out object v) && v is T t ? t : default(T); }
        public bool GetBool(string name) { return Get<bool>(name); }
        public void SetBool(string name, bool value) { parameters[name] = value; }
    }
}
