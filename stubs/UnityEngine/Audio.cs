// Stand-in for Unity's audio (AudioClip, AudioSource): clips keep their samples, sources keep their
// settings and play state; no sound is made.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        int channelCount = 1, rate = 44100;

        /// <summary>
        /// The stream argument is ignored, so every clip keeps all its samples in memory, unlike
        /// Unity, which with stream true creates a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], channelCount = channels, rate = frequency };
        public bool SetData(float[] samples, int offsetSamples)
        {
            System.Array.Copy(samples, 0, data, offsetSamples * channelCount, System.Math.Min(samples.Length, data.Length - offsetSamples * channelCount));
            return true;
        }
        internal float seconds => data.Length / (float)(channelCount * rate);
    }

    public class AudioSource : Behaviour
    {
        bool? playing;
        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; }
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Playing after Play() until Stop(); before either, a source plays on awake when set to.</summary>
        public bool isPlaying => clip != null && isActiveAndEnabled && (playing ?? playOnAwake);
        /// <summary>
        /// Unity stops a source that is not looping once its clip has played to the end; here
        /// isPlaying stays true after Play() until Stop(), as no playback time passes.
        /// </summary>
        public void Play() => playing = true;
        public void Stop() => playing = false;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.seconds);
        }
    }
}
