// Stand-in for Unity's web request for an audio clip: a file:// address is read and decoded as MP3
// with NLayer. The result shows from the frame after the request was sent, as a download's would.
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using NLayer;

namespace UnityEngine.Networking;

public sealed class UnityWebRequest : IDisposable
{
    public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

    private readonly string url;
    private float sentAt = float.PositiveInfinity;
    private Result outcome;
    internal AudioClip? clip;

    internal UnityWebRequest(string url) => this.url = url;

    public Result result => Time.unscaledTime > sentAt ? outcome : Result.InProgress;
    public bool isDone => result != Result.InProgress;
    public string? error { get; private set; }

    public void SendWebRequest()
    {
        sentAt = Time.unscaledTime;
        try
        {
            using var mp3 = new MpegFile(new Uri(url).LocalPath);
            var samples = new float[mp3.Length / sizeof(float)];
            int read = mp3.ReadSamples(samples, 0, samples.Length);
            clip = AudioClip.Create("", read / mp3.Channels, mp3.Channels, mp3.SampleRate, false);
            clip.SetData(new Il2CppStructArray<float>(samples[..read]), 0);
            outcome = Result.Success;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            outcome = ex is InvalidDataException ? Result.DataProcessingError : Result.ConnectionError;
            error = ex.Message;
        }
    }

    public void Abort()
    {
        if (isDone) return;
        sentAt = float.NegativeInfinity;
        outcome = Result.ConnectionError;
        error = "Request aborted";
        clip = null;
    }

    /// <summary>
    /// Does nothing here, while Unity's Dispose releases the request's native resources.
    /// </summary>
    public void Dispose() { }
}

public static class UnityWebRequestMultimedia
{
    /// <summary>
    /// audioType is ignored and every file is decoded as MP3, where Unity picks the decoder by it.
    /// </summary>
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
}

public static class DownloadHandlerAudioClip
{
    public static AudioClip? GetContent(UnityWebRequest www) => www.clip;
}
