// Part of the Unity stand-in (stubs/UnityEngine): audio. No sound is played: an AudioClip stores its samples, an
// AudioSource keeps its clip, volume and playing state, and its play position moves with the real clock
// (AudioSettings.dspTime) while it plays.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        float[] data;      // interleaved: samples x channels
        int sampleCount, channelCount, rate;

        AudioClip(int lengthSamples, int channels, int frequency)
        {
            sampleCount = lengthSamples; channelCount = channels; rate = frequency;
            data = new float[lengthSamples * channels];
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip(lengthSamples, channels, frequency) { name = name };
        }

        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public int channels => channelCount;
        public int frequency => rate;
        public int samples => sampleCount;

        public bool LoadAudioData() => true;

        // Reads data.Length values from offsetSamples on, wrapping round to the clip's start.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = offsetSamples * channelCount;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }

        // Writes data from offsetSamples on, wrapping round to the clip's start.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = offsetSamples * channelCount;
            for (int i = 0; i < Math.Min(data.Length, this.data.Length); i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSettings
    {
        // The audio clock: seconds of real time since the stand-in started.
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioSource : AudioBehaviour
    {
        AudioClip source;
        bool playing, paused;
        double startDsp;   // dsp time at which the position was `startSample` (in the future while scheduled)
        double startSample;
        double pausedAt;   // the position held while paused or stopped

        public AudioClip clip { get => source; set { Stop(); source = value; } }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        float speed = 1f;
        // A new pitch applies from now on: the position reached so far is kept.
        public float pitch
        {
            get => speed;
            set
            {
                if (playing && !paused && AudioSettings.dspTime > startDsp) { startSample = Position(); startDsp = AudioSettings.dspTime; }
                speed = value;
            }
        }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public int priority { get; set; } = 128;

        // The play position in samples; reaching the clip's end stops it (or wraps when looping).
        double Position()
        {
            if (source == null || source.samples == 0) return 0;
            if (!playing || paused) return pausedAt;
            double pos = startSample + Math.Max(0, AudioSettings.dspTime - startDsp) * source.frequency * speed;
            if (pos < source.samples) return pos;
            if (loop) return pos % source.samples;
            playing = false; pausedAt = 0;
            return 0;
        }

        public bool isPlaying { get { Position(); return playing && !paused; } }
        public float time => source == null ? 0f : (float)(Position() / source.frequency);
        public int timeSamples
        {
            get => (int)Position();
            set
            {
                if (playing && !paused) { startSample = value; startDsp = Math.Max(startDsp, AudioSettings.dspTime); }
                else pausedAt = value;
            }
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        // Starts playing when the audio clock reaches `time`: from the position set while stopped or paused, or (when it
        // was already playing) from the clip's start.
        public void PlayScheduled(double time)
        {
            if (source == null) return;
            Position();
            startSample = playing && !paused ? 0 : pausedAt;
            startDsp = time; playing = true; paused = false;
        }

        public void Pause() { if (!playing || paused) return; pausedAt = Position(); paused = playing; }
        public void UnPause() { if (!paused) return; paused = false; startSample = pausedAt; startDsp = AudioSettings.dspTime; }
        public void Stop() { playing = paused = false; pausedAt = 0; }
        // One-shots mix over the source without changing its clip or position: nothing is heard, so nothing is kept.
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
