// Stand-in for the Unity engine: UnityWebRequest for local files only. SendWebRequest reads the file
// behind a file: URI at once; an audio handler decodes WAV (RIFF) and Ogg Vorbis (NVorbis) into a clip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NVorbis;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result
    {
        InProgress,
        Success,
        ConnectionError,
        ProtocolError,
        DataProcessingError
    }

    internal UnityWebRequest(string url, DownloadHandler downloadHandler)
    {
        this.url = url;
        this.downloadHandler = downloadHandler;
    }

    public string url { get; set; }
    public DownloadHandler downloadHandler { get; set; }
    public Result result { get; private set; }
    public string error { get; private set; }
    public bool isDone => result != Result.InProgress;
    public bool isNetworkError => result == Result.ConnectionError;
    public bool isHttpError => result == Result.ProtocolError;

    /// <summary>
    /// The request finishes before this returns, so isDone is already true and the returned
    /// operation has nothing to wait on. Unity returns while the request runs and also fetches HTTP
    /// URLs, which give ConnectionError here.
    /// </summary>
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        byte[] bytes = null;
        string path = null;
        try
        {
            var uri = new Uri(url);
            path = uri.LocalPath;
            bytes = uri.IsFile ? File.ReadAllBytes(path) : null;
        }
        catch (Exception e) when (e is UriFormatException || e is IOException || e is UnauthorizedAccessException)
        {
        }

        if (bytes == null)
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host";
        }
        else
        {
            error = downloadHandler?.Receive(bytes, path);
            result = error == null ? Result.Success : Result.DataProcessingError;
        }
        return new UnityWebRequestAsyncOperation();
    }

    public void Dispose()
    {
        downloadHandler?.Dispose();
    }
}

/// <summary>
/// Empty here: it has no completed event, no progress and no isDone, unlike Unity's AsyncOperation
/// subclass, so callers can only poll the request.
/// </summary>
public class UnityWebRequestAsyncOperation
{
}

public class DownloadHandler : IDisposable
{
    // Takes the whole file; returns an error message, or null when it could use it.
    internal virtual string Receive(byte[] bytes, string path)
    {
        return null;
    }

    public virtual void Dispose()
    {
    }
}

public sealed class DownloadHandlerAudioClip : DownloadHandler
{
    readonly AudioType type;

    public DownloadHandlerAudioClip(string url, AudioType audioType)
    {
        type = audioType;
    }

    /// <summary>
    /// Stored but never read here. In Unity it keeps the downloaded clip compressed in memory.
    /// </summary>
    public bool compressed { get; set; }
    public AudioClip audioClip { get; private set; }

    public static AudioClip GetContent(UnityWebRequest www)
    {
        return ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    internal override string Receive(byte[] bytes, string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        string head = bytes.Length >= 4 ? Encoding.ASCII.GetString(bytes, 0, 4) : "";
        AudioType kind = type == AudioType.UNKNOWN ? head == "RIFF" ? AudioType.WAV : head == "OggS" ? AudioType.OGGVORBIS : type : type;
        // Only WAV and Ogg Vorbis decode here. Any other AudioType leaves the clip null and the
        // request ends with DataProcessingError, while Unity decodes more of the AudioType
        // formats.
        audioClip = kind == AudioType.WAV ? DecodeWav(bytes, name) : kind == AudioType.OGGVORBIS ? DecodeOgg(bytes, name) : null;
        return audioClip == null ? "Unable to decode the audio file" : null;
    }

    static AudioClip DecodeWav(byte[] b, string name)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
        {
            return null;
        }
        int format = 0, channels = 0, rate = 0, bits = 0;
        long pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, (int)pos, 4);
            long size = BitConverter.ToUInt32(b, (int)pos + 4);
            int body = (int)pos + 8;
            if (id == "fmt " && size >= 16 && body + 16 <= b.Length)
            {
                format = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
                // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format GUID's first two bytes.
                if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body + 24);
                }
            }
            else if (id == "data")
            {
                int width = bits / 8;
                bool pcm = format == 1 && bits % 8 == 0 && width >= 1 && width <= 4;
                if (channels <= 0 || rate <= 0 || !(pcm || (format == 3 && bits == 32)))
                {
                    return null;
                }
                // A truncated file keeps the frames that are there.
                long bytes = Math.Min(size, b.Length - body);
                var data = new float[bytes / (width * channels) * channels];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = Sample(b, body + i * width, width, format == 3);
                }
                return AudioClip.Make(name, data, channels, rate, false);
            }
            pos = body + size + (size & 1);
        }
        return null;
    }

    static float Sample(byte[] b, int at, int width, bool ieee)
    {
        if (ieee)
        {
            return BitConverter.ToSingle(b, at);
        }
        switch (width)
        {
            case 1:
                return (b[at] - 128) / 128f;
            case 2:
                return BitConverter.ToInt16(b, at) / 32768f;
            case 3:
                return ((b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) >> 8) / 8388608f;
            default:
                return BitConverter.ToInt32(b, at) / 2147483648f;
        }
    }

    static AudioClip DecodeOgg(byte[] bytes, string name)
    {
        VorbisReader reader;
        try
        {
            reader = new VorbisReader(new MemoryStream(bytes), true);
        }
        catch (Exception)
        {
            return null;
        }
        using (reader)
        {
            var samples = new List<float>();
            var buffer = new float[reader.Channels * 4096];
            bool failed = false;
            try
            {
                int read;
                while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                }
            }
            catch (Exception)
            {
                // A stream that breaks off mid-way keeps what was decoded, marked as failed.
                failed = true;
            }
            return AudioClip.Make(name, samples.ToArray(), reader.Channels, reader.SampleRate, failed);
        }
    }
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
    {
        return new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
