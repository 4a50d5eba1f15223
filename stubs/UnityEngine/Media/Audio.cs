// Stand-in for Unity (UnityEngine): AudioSource, AudioClip and AudioLowPassFilter; silent, a source plays for its clip's length on the game clock.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        // A blank placeholder (what Resources.Load gives for audio): no samples.
        public float length { get; protected set; }
    }

    public class AudioSource : Behaviour
    {
        bool _playing;
        float _startTime; // Time.time at position 0

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public bool loop { get; set; }

        float Elapsed => (Time.time - _startTime) * (pitch > 0f ? pitch : 1f);

        public bool isPlaying => _playing && clip != null && (loop || Elapsed < clip.length);

        // The position in the clip, in seconds.
        public float time
        {
            get
            {
                if (!isPlaying) return 0f;
                float t = Elapsed;
                return loop && clip.length > 0f ? t % clip.length : t;
            }
            set => _startTime = Time.time - value / (pitch > 0f ? pitch : 1f);
        }

        public void Play()
        {
            _playing = true;
            _startTime = Time.time;
        }

        public void Stop() => _playing = false;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}
