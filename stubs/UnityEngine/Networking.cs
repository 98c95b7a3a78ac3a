// Stand-in for the game engine's UnityEngine API: web requests for audio clips. Only local
// file:// addresses are reached; any other address, or a missing file, ends in a ConnectionError.
// MP3 files are decoded with the NLayer package; a file it can't decode, or any other audio type,
// ends in a DataProcessingError.
using System;
using System.Collections.Generic;
using System.IO;
using NLayer;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

    bool m_sent;

    public UnityWebRequest(string url) { this.url = url; }

    public string url { get; set; }
    public DownloadHandler downloadHandler { get; set; }
    public Result result { get; private set; } = Result.InProgress;
    public string error { get; private set; }
    public bool isDone => result != Result.InProgress;

    // Completes before it returns.
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        if (m_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
        m_sent = true;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile || !File.Exists(uri.LocalPath))
        {
            Finish(Result.ConnectionError, "Cannot connect to destination host");
        }
        else
        {
            string failure = downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath));
            Finish(failure == null ? Result.Success : Result.DataProcessingError, failure);
        }
        var operation = new UnityWebRequestAsyncOperation(this);
        operation.Complete();
        return operation;
    }

    void Finish(Result r, string message)
    {
        result = r;
        error = message;
    }

    public void Dispose() => downloadHandler = null;
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
    internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    public UnityWebRequest webRequest { get; }
}

public class DownloadHandler
{
    public byte[] data { get; private set; }

    // Takes the downloaded bytes; returns an error message when they can't be used.
    internal virtual string Receive(byte[] bytes)
    {
        data = bytes;
        return null;
    }
}

public class DownloadHandlerAudioClip : DownloadHandler
{
    readonly string m_name;
    readonly AudioType m_type;

    public DownloadHandlerAudioClip(string url, AudioType audioType)
    {
        m_name = Path.GetFileNameWithoutExtension(url ?? "");
        m_type = audioType;
    }

    public AudioClip audioClip { get; private set; }

    internal override string Receive(byte[] bytes)
    {
        base.Receive(bytes);
        if (m_type != AudioType.MPEG) return m_type + " decoding is not available";
        try
        {
            // NLayer gives interleaved floats, channels values per sample frame.
            using var mp3 = new MpegFile(new MemoryStream(bytes));
            var samples = new List<float>();
            var buffer = new float[4096];
            int read;
            while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0)
                samples.AddRange(new ArraySegment<float>(buffer, 0, read));
            int frames = mp3.Channels > 0 ? samples.Count / mp3.Channels : 0;
            if (frames == 0) return "MP3 decoding failed: no audio frames";
            audioClip = AudioClip.Create(m_name, frames, mp3.Channels, mp3.SampleRate, false);
            audioClip.SetData(samples.ToArray(), 0);
            return null;
        }
        catch (Exception e)
        {
            return "MP3 decoding failed: " + e.Message;
        }
    }

    public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
        new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
}
