// Stand-in for UnityEngine.AudioSource and AudioClip: no sound is made; a source keeps its settings
// and a play clock (real, unscaled time, as audio runs) so isPlaying is true from Play until the
// clip's length has passed (unless it loops) and false after Stop. AudioSource.PlayedLog records
// what played on which source, for tests.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed partial class AudioClip : Object
    {
        [SerializeField] int m_Samples, m_Channels = 1, m_Frequency = 44100;
        [NonSerialized] AudioDataLoadState state = AudioDataLoadState.Loaded;

        /// <summary>A clip of lengthSamples samples per channel at frequency Hz (its length is samples / frequency).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public AudioDataLoadState loadState => state;
        public bool LoadAudioData() { state = AudioDataLoadState.Loaded; return true; }
    }

    public sealed partial class AudioSource : Behaviour
    {
        /// <summary>Every Play and PlayOneShot: the source, the clip's name and Time.unscaledTime then.</summary>
        public static readonly List<(AudioSource source, string clip, float time)> PlayedLog = new List<(AudioSource, string, float)>();

        [SerializeField] AudioClip m_Clip;
        [SerializeField] AudioMixerGroup m_Output;
        [SerializeField] float m_Volume = 1f, m_Pitch = 1f, m_SpatialBlend, m_DopplerLevel = 1f, m_Spread, m_MinDistance = 1f, m_MaxDistance = 500f;
        [SerializeField] bool m_Loop, m_PlayOnAwake = true;
        [SerializeField] int m_Priority = 128;
        [SerializeField] AudioRolloffMode m_RolloffMode;

        [NonSerialized] bool on, playing;
        [NonSerialized] float startedAt;   // clip position 0 was at startedAt on the unscaled clock
        [NonSerialized] readonly List<float> oneShotsEnd = new List<float>();

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public AudioMixerGroup outputAudioMixerGroup { get => m_Output; set => m_Output = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public int priority { get => m_Priority; set => m_Priority = Mathf.Clamp(value, 0, 256); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = value; }
        public float spread { get => m_Spread; set => m_Spread = value; }
        public AudioRolloffMode rolloffMode { get => m_RolloffMode; set => m_RolloffMode = value; }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }

        static float Now => Time.unscaledTime;
        float Rate => Math.Abs(m_Pitch) < 1e-4f ? 0f : Math.Abs(m_Pitch);

        /// <summary>Playback position in the clip, in seconds.</summary>
        public float time
        {
            get
            {
                if (!playing || m_Clip == null) return 0f;
                float pos = (Now - startedAt) * Rate;
                return m_Loop && m_Clip.length > 0f ? pos % m_Clip.length : Math.Min(pos, m_Clip.length);
            }
            set
            {
                if (playing) startedAt = Rate > 0f ? Now - value / Rate : Now;
            }
        }

        public bool isPlaying
        {
            get
            {
                float now = Now;
                oneShotsEnd.RemoveAll(end => end <= now);
                if (oneShotsEnd.Count > 0) return true;
                if (!playing || m_Clip == null) return false;
                if (m_Loop) return true;
                if ((now - startedAt) * Rate >= m_Clip.length) { playing = false; return false; }
                return true;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_Clip == null) return;
            playing = true; startedAt = Now;
            PlayedLog.Add((this, m_Clip.name, Now));
        }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            oneShotsEnd.Add(Rate > 0f ? Now + clip.length / Rate : float.MaxValue);
            PlayedLog.Add((this, clip.name, Now));
        }
        /// <summary>Stops the clip and the one-shots playing on this source.</summary>
        public void Stop() { playing = false; oneShotsEnd.Clear(); }

        internal override void OnHierarchyActivate()
        {
            if (on || !enabled || go == null || !go.activeInHierarchy) return;
            on = true;
            if (m_PlayOnAwake && m_Clip != null) Play();
        }
        internal override void OnHierarchyDeactivate()
        {
            if (!on) return;
            on = false;
            Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Stand-in for an AudioMixer asset: exposed parameters kept by name.</summary>
    public partial class AudioMixer : Object
    {
        [NonSerialized] readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }

    /// <summary>Stand-in for a group of an AudioMixer.</summary>
    public partial class AudioMixerGroup : Object
    {
    }
}
