// Stand-in for the Unity engine's sound and particle effects (UnityEngine, UnityEngine.Audio).
// Nothing sounds or draws: an audio source keeps its settings and counts as playing for its
// clip's length, a particle system plays until stopped, and each start is noted in
// Engine.Started so that a host can show it. Unity itself is not on these machines.
namespace UnityEngine
{
    public enum AudioType { MPEG }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        /// <summary>Seconds; the stand-in decodes no audio, so a clip lasts one second unless set.</summary>
        public float length { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        private float _playingUntil = -1f;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool mute { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public int priority { get; set; } = 128;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => Time.unscaledTime < _playingUntil;

        public void Play() { PlayOneShot(clip); }
        public void Stop() { _playingUntil = -1f; }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) return;
            _playingUntil = Time.unscaledTime + clip.length;
            Engine.Started.Add("sound " + clip.name);
        }
    }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        private bool _playOnAwake = true, _loop = true, _playing;
        private ParticleSystemStopAction _stopAction;

        public MainModule main => new MainModule(this);
        public bool isPlaying => _playing;

        public void Play(bool withChildren = true)
        {
            foreach (var system in Systems(withChildren))
            {
                system._playing = true;
                Engine.Started.Add("effect " + system.name);
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Systems(withChildren)) system._playing = false;
        }

        private ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>A view on the system's main settings: its setters write through.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public bool playOnAwake { get => _system._playOnAwake; set => _system._playOnAwake = value; }
            public bool loop { get => _system._loop; set => _system._loop = value; }
            public ParticleSystemStopAction stopAction { get => _system._stopAction; set => _system._stopAction = value; }
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
