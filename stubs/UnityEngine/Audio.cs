// Stand-in for the game engine's UnityEngine API: audio clips and sources. Clips hold their
// samples; a source keeps track of what it plays, but there is no sound device to hear it on.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, ACC, AIFF, IT, MOD, MPEG, OGGVORBIS, S3M, WAV, XM, XMA, VAG, AUDIOQUEUE }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        // Interleaved: samples * channels floats.
        [SerializeField] float[] m_Data = new float[0];
        [SerializeField] int m_Samples, m_Channels, m_Frequency;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError("AudioClip.Create: length, channels and frequency must all be larger than 0.");
                return null;
            }
            return new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        // offsetSamples counts sample frames (one value per channel). What runs past the end of
        // the clip is left out.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!InRange(offsetSamples)) return false;
            int start = offsetSamples * m_Channels;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (!InRange(offsetSamples)) return false;
            int start = offsetSamples * m_Channels;
            Array.Copy(m_Data, start, data, 0, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }

        bool InRange(int offsetSamples)
        {
            if (offsetSamples >= 0 && offsetSamples < m_Samples) return true;
            Debug.LogError("AudioClip '" + name + "': offsetSamples " + offsetSamples + " is outside the clip.");
            return false;
        }
    }

    public class AudioSource : Behaviour
    {
        [SerializeField] float m_Volume = 1f;
        [SerializeField] float m_SpatialBlend;
        [SerializeField] float m_MinDistance = 1f;
        [SerializeField] float m_MaxDistance = 500f;
        bool m_playing;
        float m_startedAt;

        [field: SerializeField] public AudioClip clip { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = Mathf.Max(0f, value); }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = Mathf.Max(0f, value); }
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; }
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        [field: SerializeField] public bool loop { get; set; }

        // Playing again starts the clip over. A source that is off or has no clip plays nothing.
        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) { m_playing = false; return; }
            m_playing = true;
            m_startedAt = Time.unscaledTime;
        }

        public void Stop() => m_playing = false;

        // Until the clip's length has passed on the unscaled clock, or forever when looping.
        public bool isPlaying => m_playing && clip != null && isActiveAndEnabled
            && (loop || Time.unscaledTime - m_startedAt < clip.length);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
