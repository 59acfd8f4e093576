// Stand-in for the Unity engine's ParticleSystem: play state and module values kept, no particles drawn.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float Evaluate(float time) { return constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repetitionInterval;

            public Burst(float time, MinMaxCurve count, int cycleCount, float repeatInterval)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                repetitionInterval = repeatInterval;
            }
        }

        // The modules are views on their system, as in the engine: setting a value on a copy sets it on the system.
        public struct MainModule
        {
            internal ParticleSystem ps;
            public float duration { get { return ps.duration; } set { ps.duration = value; } }
            public MinMaxCurve startDelay { get { return ps.startDelay; } set { ps.startDelay = value; } }
            public float startSpeedMultiplier { get { return ps.startSpeedMultiplier; } set { ps.startSpeedMultiplier = value; } }
            public float startSizeZMultiplier { get { return ps.startSizeZMultiplier; } set { ps.startSizeZMultiplier = value; } }
        }

        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public void SetBurst(int index, Burst burst) { ps.bursts[index] = burst; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem ps;
            public float speedModifierMultiplier { get { return ps.speedModifierMultiplier; } set { ps.speedModifierMultiplier = value; } }
        }

        float duration = 5f, startSpeedMultiplier = 5f, startSizeZMultiplier = 1f, speedModifierMultiplier = 1f;
        bool playing;
        MinMaxCurve startDelay;
        readonly System.Collections.Generic.Dictionary<int, Burst> bursts = new System.Collections.Generic.Dictionary<int, Burst>();

        public MainModule main { get { return new MainModule { ps = this }; } }
        public EmissionModule emission { get { return new EmissionModule { ps = this }; } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule { ps = this }; } }
        public bool isPlaying { get { return playing; } }
        public int particleCount { get; private set; }

        /// <summary>
        /// Play only sets the flag, so no particles are emitted and particleCount stays zero.
        /// isPlaying also stays true until Stop, even after duration. In Unity, Play emits
        /// particles and raises the count, and a non-looping system stops playing by itself.
        /// </summary>
        public void Play(bool withChildren = true) { playing = true; }
        public void Stop(bool withChildren = true) { playing = false; }
        public void Clear(bool withChildren = true) { particleCount = 0; }
    }
}
