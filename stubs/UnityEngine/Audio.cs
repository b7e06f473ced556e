// Stand-in for the Unity engine: audio clips, sources and the listener. Nothing is heard; a playing
// source only moves its play position along its clip, frame by frame.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum AudioDataLoadState
{
    Loaded = 2,
    Failed = 3
}

public enum AudioType
{
    UNKNOWN = 0,
    OGGVORBIS = 14,
    WAV = 20
}

public enum AudioRolloffMode
{
    Linear = 1
}

public sealed class AudioClip : Object
{
    // Interleaved: frame i of channel c is at i * channels + c.
    float[] data = new float[0];
    int channelCount;
    int rate;
    bool failed;

    AudioClip()
    {
    }

    public float length => rate > 0 && channelCount > 0 ? (float)samples / rate : 0f;
    public int samples => channelCount > 0 ? data.Length / channelCount : 0;
    public AudioDataLoadState loadState => failed ? AudioDataLoadState.Failed : AudioDataLoadState.Loaded;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
        {
            throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0");
        }
        return Make(name, new float[lengthSamples * channels], channels, frequency, false);
    }

    // The decoders' way in: an empty clip is allowed here, and a clip whose decoding broke off is marked failed.
    internal static AudioClip Make(string name, float[] interleaved, int channels, int frequency, bool failed)
    {
        return new AudioClip { name = name, data = interleaved, channelCount = channels, rate = frequency, failed = failed };
    }

    // Unity wraps around the clip's end when the array runs past it.
    public bool SetData(float[] data, int offsetSamples)
    {
        if (offsetSamples < 0 || offsetSamples >= samples)
        {
            return false;
        }
        int start = offsetSamples * channelCount;
        for (int i = 0; i < data.Length; i++)
        {
            this.data[(start + i) % this.data.Length] = data[i];
        }
        return true;
    }
}

public sealed class AudioListener : Behaviour
{
    public static bool pause { get; set; }

    // For the frame loop's reset between tests: this static would otherwise outlive a test.
    internal static void ResetAll()
    {
        pause = false;
    }
}

public sealed class AudioSource : Behaviour
{
    static readonly List<AudioSource> playingSources = new List<AudioSource>();

    // Playback is not cloned: a copy starts silent, as in Unity.
    [NonSerialized] bool playing;
    [NonSerialized] float delay;

    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public float time { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float spatialBlend { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public int priority { get; set; } = 128;

    // True during a PlayDelayed wait too, as in Unity.
    public bool isPlaying => playing;

    // Unity refuses to play a disabled source.
    public void Play()
    {
        if (isActiveAndEnabled)
        {
            Begin(0f);
        }
    }

    public void PlayDelayed(float delay)
    {
        if (isActiveAndEnabled)
        {
            Begin(Mathf.Max(0f, delay));
        }
    }

    public void Stop()
    {
        playing = false;
        delay = 0f;
        time = 0f;
    }

    internal static void AdvanceAll(float unscaledDeltaTime)
    {
        playingSources.RemoveAll(s => s == null || !s.playing);
        if (AudioListener.pause)
        {
            return;
        }
        foreach (var source in playingSources.ToArray())
        {
            source.Advance(unscaledDeltaTime);
        }
    }

    void Begin(float startDelay)
    {
        if (clip == null)
        {
            return;
        }
        // Playing again while playing restarts the clip; otherwise it starts from the set time.
        if (playing)
        {
            time = 0f;
        }
        playing = true;
        delay = startDelay;
        if (!playingSources.Contains(this))
        {
            playingSources.Add(this);
        }
    }

    void Advance(float dt)
    {
        if (clip == null)
        {
            Stop();
            return;
        }
        float wait = Mathf.Min(delay, dt);
        delay -= wait;
        time += dt - wait;
        float length = clip.length;
        if (time < length)
        {
            return;
        }
        if (loop && length > 0f)
        {
            time %= length;
        }
        else
        {
            Stop();
        }
    }

    void OnEnable()
    {
        if (playOnAwake)
        {
            Begin(0f);
        }
    }

    void OnDisable()
    {
        Stop();
    }
}
