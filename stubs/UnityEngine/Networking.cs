// Stand-in for the game engine's UnityEngine API: web requests for audio clips. Only local
// file:// addresses are reached, and no audio decoder is present yet, so a request for an existing
// file ends in a DataProcessingError and any other address in a ConnectionError.
using System;
using System.IO;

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
    readonly AudioType m_type;

    public DownloadHandlerAudioClip(string url, AudioType audioType) { m_type = audioType; }

    public AudioClip audioClip { get; private set; }

    internal override string Receive(byte[] bytes)
    {
        base.Receive(bytes);
        return (m_type == AudioType.MPEG ? "MP3" : m_type.ToString()) + " decoding is not available";
    }

    public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
        new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
}
