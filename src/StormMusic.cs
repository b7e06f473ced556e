using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterStorm;

/// <summary>
/// Plays a song for the current storm: one non-3D <c>AudioSource</c> shared by the six storms, whose volume follows the listener's distance to the storm's centre. When the storm
/// changes or ends, the playing song fades out over <see cref="FadeOutSeconds"/> before the next one starts. Each song is a <c>Music/&lt;File&gt;.ogg</c> (Ogg Vorbis) or
/// <c>Music/&lt;File&gt;.wav</c> beside the plugin.
/// </summary>
static class StormMusic
{
    internal const float FadeOutSeconds = 5f;

    /// <summary>
    /// The share of the chosen volume a song keeps at the far edge of the storm's reach (at the centre it plays at the chosen volume).
    /// </summary>
    internal const float EdgeShare = 0.1f;

    /// <summary>
    /// Doldrums's song file is named HighPressure, not after the storm.
    /// </summary>
    static readonly Dictionary<StormKind, string> FileNames = new()
    {
        {StormKind.Sandstorm, "Sandstorm"},
        {StormKind.DryThunderstorm, "DryThunderstorm"},
        {StormKind.Hurricane, "Hurricane"},
        {StormKind.GentleSnow, "GentleSnow"},
        {StormKind.Doldrums, "HighPressure"},
        {StormKind.MagneticMist, "MagneticMist"},
    };

    /// <summary>
    /// Each storm's song's title, the menu labels it with.
    /// </summary>
    internal static readonly Dictionary<StormKind, string> DisplayNames = new()
    {
        {StormKind.Sandstorm, "Sandstorm"},
        {StormKind.DryThunderstorm, "Dry Thunderstorm"},
        {StormKind.Hurricane, "Hurricane"},
        {StormKind.GentleSnow, "Gentle Snow"},
        {StormKind.Doldrums, "High Pressure"},
        {StormKind.MagneticMist, "Magnetic Mist"},
    };

    /// <summary>
    /// A storm is in at most one of these three at a time: StartLoad skips any storm already in
    /// one, and FinishLoads moves it from loading to clips or failed.
    /// </summary>
    static readonly Dictionary<StormKind, AudioClip> clips = new();
    static readonly HashSet<StormKind> failed = new();
    static readonly Dictionary<StormKind, UnityWebRequest> loading = new();

    static AudioSource source;
    /// <summary>
    /// Vanilla means no song is on the source.
    /// </summary>
    static StormKind playing = StormKind.Vanilla;
    /// <summary>
    /// Below zero no fade is running; otherwise this is the volume the fade started from, so every
    /// fade takes the same five seconds.
    /// </summary>
    static float fadeFrom = -1f;

    /// <summary>
    /// Every song file's base name, comma-separated.
    /// </summary>
    internal static string FileList => string.Join(", ", new List<string>(FileNames.Values).ToArray());

    /// <summary>
    /// The base name (without extension) of the given storm's song file.
    /// </summary>
    /// <param name="kind">A storm whose song is played.</param>
    /// <returns>Its file base name.</returns>
    internal static string FileNameOf(StormKind kind) => FileNames[kind];

    /// <summary>
    /// The menu's note about whether the given song's file is there and playable.
    /// </summary>
    /// <param name="kind">One of the six storms the manager plays a song for.</param>
    /// <returns>Its song's file's own state.</returns>
    internal static string FileState(StormKind kind)
    {
        if (clips.ContainsKey(kind))
            return "loaded";
        if (loading.ContainsKey(kind))
            return "loading";
        // A failed storm whose file exists couldn't be decoded. A failed mark lasts until
        // Shutdown, so a file added later isn't read before then.
        if (failed.Contains(kind))
            return HasFile(kind) ? "can't play" : "no file";
        return HasFile(kind) ? "file found" : "no file";
    }

    /// <summary>
    /// True when the given storm's song's file is next to the plugin.
    /// </summary>
    /// <param name="kind">One of the six storms the manager plays a song for.</param>
    /// <returns>True if there's a file of either extension.</returns>
    static bool HasFile(StormKind kind)
    {
        var path = Path.Combine(MusicFolder, FileNames[kind]);
        return File.Exists(path + ".ogg") || File.Exists(path + ".wav");
    }

    /// <summary>
    /// The folder the song files sit in: <c>Music</c> next to the plugin dll.
    /// </summary>
    internal static string MusicFolder => Path.Combine(Path.GetDirectoryName(typeof(StormMusic).Assembly.Location), "Music");

    /// <summary>
    /// The volume a song is playing at: the chosen volume at the storm's centre, easing toward <see cref="EdgeShare"/> of it as the listener's distance goes out to the outer edge.
    /// </summary>
    /// <param name="setting">The chosen volume, 0 to 1.</param>
    /// <param name="distance">The listener's distance from the centre, 0 to <paramref name="outerEdge"/> (clamped beyond).</param>
    /// <param name="outerEdge">The storm's outer edge along that same distance.</param>
    /// <returns>The volume.</returns>
    internal static float TargetVolume(float setting, float distance, float outerEdge) =>
        setting * Mathf.Lerp(EdgeShare, 1f, Mathf.InverseLerp(outerEdge, 0f, distance));

    /// <summary>
    /// The storm whose song is playing right now, for tests.
    /// </summary>
    internal static StormKind Playing => playing;

    /// <summary>
    /// The one source the storms' songs share, for tests.
    /// </summary>
    internal static AudioSource Source => source;

    /// <summary>
    /// The given storm's song's decoded clip, false while it's still loading or can't.
    /// </summary>
    internal static bool TryGetClip(StormKind kind, out AudioClip clip) => clips.TryGetValue(kind, out clip);

    /// <summary>
    /// True when the given storm's song's file couldn't be read or decoded.
    /// </summary>
    internal static bool Failed(StormKind kind) => failed.Contains(kind);

    /// <summary>
    /// The per-frame upkeep: starts loading the current storm's song if it's switched on, picks its volume from the listener's distance to the storm's centre, and starts it once
    /// loaded; on a change of storm, fades the one that's playing out over <see cref="FadeOutSeconds"/> before the next song can start.
    /// </summary>
    internal static void Tick()
    {
        FinishLoads();
        var plugin = BetterStormPlugin.Instance;
        var active = StormKind.Vanilla;
        var targetVolume = 0f;
        // Any failed condition leaves active at Vanilla, which fades out whatever is playing.
        if (plugin != null && GameState.playing && StormInfluenceService.TryGetCurrent(out var influence)
                && plugin.StormMusicOn.TryGetValue(influence.Kind, out var enabled) && enabled.Value)
        {
            active = influence.Kind;
            // With volume 0.8, distance 300 and edge 1000: InverseLerp gives 0.7, Lerp gives 0.73,
            // so 0.584. Beyond the edge it is 0.8 × 0.1 = 0.08.
            targetVolume = TargetVolume(plugin.StormMusicVolume.Value, influence.CenterDistance, influence.OuterEdge);
            // Called every frame; it does nothing once the song is loaded, loading or failed.
            StartLoad(active);
        }

        // playing is set only after EnsureSource succeeds, so source exists here. The return keeps
        // the next song from starting until the fade has finished.
        if (playing != StormKind.Vanilla && playing != active)
        {
            // The storm changed (or ended): the song that's playing fades out over five seconds, and only then may the next one start.
            if (fadeFrom < 0f)
                fadeFrom = source.volume;
            // Unscaled time, so the time scale doesn't stretch the fade. From 0.5 the step is 0.1
            // per second, reaching zero after five seconds.
            source.volume = Mathf.MoveTowards(source.volume, 0f, Mathf.Max(fadeFrom, 0.0001f) / FadeOutSeconds * Time.unscaledDeltaTime);
            if (source.volume <= 0f)
            {
                fadeFrom = -1f;
                source.Stop();
                source.clip = null;
                // The clip is dropped once its fade ends, so that storm's song is read from disk
                // again next time.
                if (clips.TryGetValue(playing, out var oldClip))
                {
                    clips.Remove(playing);
                    UnityEngine.Object.Destroy(oldClip);
                }
                playing = StormKind.Vanilla;
            }
            return;
        }

        if (active == StormKind.Vanilla)
            return;
        if (playing == StormKind.Vanilla)
        {
            if (!clips.TryGetValue(active, out var clip) || !EnsureSource())
                return;
            source.clip = clip;
            source.time = 0f;
            source.volume = targetVolume;
            source.loop = plugin.StormMusicLoop.Value;
            source.Play();
            playing = active;
        }

        // While the same storm lasts, the volume follows the distance and the loop setting applies
        // live. If the storm returns mid-fade, the fade is dropped and the volume jumps back to
        // the target.
        fadeFrom = -1f;
        source.volume = targetVolume;
        var loop = plugin.StormMusicLoop.Value;
        source.loop = loop;
        // Turning looping on after a one-shot song ended restarts it, though not while the
        // listener is paused. With looping off, the ended song stays silent until the storm
        // changes.
        if (loop && !source.isPlaying && !AudioListener.pause)
        {
            source.time = 0f;
            source.Play();
        }
    }

    /// <summary>
    /// Empties the storage and the source, for a session that's ending.
    /// </summary>
    internal static void Shutdown()
    {
        foreach (var request in loading.Values)
            request.Dispose();
        loading.Clear();
        if (source != null)
        {
            UnityEngine.Object.Destroy(source.gameObject);
            source = null;
        }
        foreach (var clip in clips.Values)
        {
            // Destroyed Unity objects compare equal to null, so already-destroyed clips are
            // skipped.
            if (clip != null)
                UnityEngine.Object.Destroy(clip);
        }
        clips.Clear();
        failed.Clear();
        playing = StormKind.Vanilla;
        fadeFrom = -1f;
    }

    /// <summary>
    /// Begins reading the given storm's song's file from the music folder, once.
    /// </summary>
    /// <param name="kind">One of the six storms the manager plays a song for.</param>
    static void StartLoad(StormKind kind)
    {
        if (clips.ContainsKey(kind) || failed.Contains(kind) || loading.ContainsKey(kind))
            return;
        // An .ogg is preferred; only when there's no .ogg beside the plugin, a .wav is read.
        var path = Path.Combine(MusicFolder, FileNames[kind] + ".ogg");
        var type = AudioType.OGGVORBIS;
        // An .ogg is used if present; a .wav only when there is no .ogg.
        if (!File.Exists(path))
        {
            path = Path.Combine(MusicFolder, FileNames[kind] + ".wav");
            type = AudioType.WAV;
        }
        if (!File.Exists(path))
        {
            // A missing file is marked failed, so the folder isn't checked again every frame.
            failed.Add(kind);
            return;
        }
        // AbsoluteUri turns the path into an escaped file URI. The compressed flag keeps the
        // decoded clip compressed in memory.
        var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type);
        ((DownloadHandlerAudioClip)request.downloadHandler).compressed = true;
        request.SendWebRequest();
        loading.Add(kind, request);
    }

    /// <summary>
    /// Collects the finished reads: a decoded clip is kept for its storm, while an unreadable or empty one marks that storm as silent.
    /// </summary>
    static void FinishLoads()
    {
        if (loading.Count == 0)
            return;
        // Finished keys are gathered first because removing from a dictionary during its
        // enumeration throws.
        List<StormKind> done = null;
        foreach (var entry in loading)
        {
            if (entry.Value.isDone)
                (done ?? (done = new List<StormKind>())).Add(entry.Key);
        }
        if (done == null)
            return;
        foreach (var kind in done)
        {
            var request = loading[kind];
            loading.Remove(kind);
            AudioClip clip = null;
            if (!request.isNetworkError && !request.isHttpError)
                clip = DownloadHandlerAudioClip.GetContent(request);
            // An empty clip or one whose data failed to load counts as a failure, like a request
            // error.
            if (clip != null && clip.length > 0f && clip.loadState != AudioDataLoadState.Failed)
            {
                clip.name = "Better Storm music " + FileNames[kind];
                clips[kind] = clip;
                BetterStormPlugin.Instance?.LogFeatureInfo("Storm music for " + FileNames[kind] + " loaded (" + clip.length.ToString("F0") + " s).");
            }
            else
            {
                failed.Add(kind);
                BetterStormPlugin.Instance?.LogFeatureWarning("Storm music for " + FileNames[kind] + " could not be loaded ("
                                                               + (string.IsNullOrEmpty(request.error) ? "no audio in the file; Ogg files must be Vorbis, not Opus" : request.error)
                                                               + "): that storm stays silent.");
            }
            // Disposing the request doesn't touch the clip taken from it.
            request.Dispose();
        }
    }

    /// <summary>
    /// Makes the one source, shared by all the storms' songs: spatialBlend 0, so the clips are non-3D and play at the same level everywhere; playOnAwake off so nothing plays
    /// until a song does. DontDestroyOnLoad keeps the song going across a scene change; <see cref="Shutdown"/> destroys the source.
    /// </summary>
    static bool EnsureSource()
    {
        if (source != null)
            return true;
        var go = new GameObject("Better Storm storm music");
        UnityEngine.Object.DontDestroyOnLoad(go);
        source = go.AddComponent<AudioSource>();
        source.loop = false;
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        return true;
    }
}
