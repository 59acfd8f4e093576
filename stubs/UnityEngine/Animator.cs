// Stand-in for the Unity engine's Animator: keeps the state played and the parameters set, nothing animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public int shortNameHash { get { return Animator.StringToHash(state ?? ""); } }
        public bool IsName(string name) { return name == state; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        string state;
        float startTime;
        AnimationClip clip;
        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = 0;
                foreach (char c in name) h = h * 31 + c;
                return h;
            }
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            state = stateName;
            startTime = Time.time;
            clip = new AnimationClip();
            clip.name = stateName;
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) { Play(stateName, layer); }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            float len = clip != null ? clip.length : 1f;
            return new AnimatorStateInfo { state = state, length = len, normalizedTime = state == null ? 0f : (Time.time - startTime) * speed / len };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = clip, weight = 1f } };
        }

        T Get<T>(string name) { return parameters.TryGetValue(name, out object v) && v is T t ? t : default(T); }
        public bool GetBool(string name) { return Get<bool>(name); }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        public int GetInteger(string name) { return Get<int>(name); }
        public void SetInteger(string name, int value) { parameters[name] = value; }
        public void SetTrigger(string name) { parameters[name] = true; }
        public void ResetTrigger(string name) { parameters.Remove(name); }
    }
}
