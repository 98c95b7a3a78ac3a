/*
 * Loads audio files from a folder into Unity AudioClips, kept by file name and matched
 * case-insensitively. LoadAll is a coroutine: it clears the earlier set, walks the names one by
 * one, decodes WAV files itself, and hands MP3 files to Unity's web request loader. It records a
 * per-file error for each failure. AddWav loads a single WAV outside that pass, while Get, HasClip
 * and ErrorFor read the results. The progress properties let a caller show state while LoadAll
 * runs, and DisposeRequests releases the MP3 requests kept for their clips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Jotunn;

namespace Pebble
{
    /// <summary>
    /// Clips named by the dialog lines, decoded from .wav or .mp3 files in the audio folder.
    /// </summary>
    public class ClipLibrary
    {
        readonly Dictionary<string, AudioClip> m_clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> m_errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reset neither disposes nor clears this list.
        /// </summary>
        readonly List<UnityWebRequest> m_mp3Requests = new List<UnityWebRequest>();

        public bool Loading { get; private set; }
        public int Loaded { get; private set; }
        public int Failed { get; private set; }
        public string CurrentFile { get; private set; }
        public string LastError { get; private set; }
        /// <summary>
        /// Set to the number of names at the start of LoadAll and not lowered as each file
        /// finishes. It returns to zero when the pass ends or on Reset.
        /// </summary>
        public int Pending { get; private set; }

        public AudioClip Get(string fileName) =>
            !string.IsNullOrEmpty(fileName) && m_clips.TryGetValue(fileName, out var clip) ? clip : null;

        /// <summary>
        /// Loads one WAV and caches it under fileName; a cached non-null clip is returned without
        /// reading the file. On a throw it sets LastError and returns null. Unlike LoadAll, it adds
        /// no ErrorFor entry and leaves Failed unchanged.
        /// </summary>
        public AudioClip AddWav(string fileName, string path)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(path)) return null;
            if (m_clips.TryGetValue(fileName, out var existing) && existing != null) return existing;
            AudioClip clip;
            try { clip = LoadWav(fileName, path); }
            catch (Exception e) { LastError = fileName + ": " + e.Message; return null; }
            if (clip == null) return null;
            UnityEngine.Object.DontDestroyOnLoad(clip);
            m_clips[fileName] = clip;
            Loaded++;
            return clip;
        }

        public bool HasClip(string fileName) =>
            !string.IsNullOrEmpty(fileName) && m_clips.ContainsKey(fileName);

        /// <summary>
        /// A null name is looked up as the empty string, because Dictionary keys cannot be null.
        /// </summary>
        public string ErrorFor(string fileName)
            => m_errors.TryGetValue(fileName ?? "", out var e) ? e : null;

        /// <summary>
        /// Destroys every cached clip, including ones added by AddWav, and zeroes the counters;
        /// Loading is left as it is.
        /// </summary>
        public void Reset()
        {
            foreach (var clip in m_clips.Values)
                if (clip != null) UnityEngine.Object.Destroy(clip);
            m_clips.Clear();
            m_errors.Clear();
            Loaded = 0;
            Failed = 0;
            Pending = 0;
            CurrentFile = null;
            LastError = null;
        }

        /// <summary>
        /// Reset runs first, so names cached earlier are read from disk again. Blank names are
        /// skipped and the rest are trimmed.
        /// </summary>
        public IEnumerator LoadAll(IEnumerable<string> fileNames, string audioDir, Action onComplete)
        {
            Reset();
            Loading = true;

            var pending = new List<string>();
            foreach (var f in fileNames)
                if (!string.IsNullOrWhiteSpace(f)) pending.Add(f.Trim());
            Pending = pending.Count;

            try
            {
                foreach (var file in pending)
                {
                    CurrentFile = file;
                    // A name that already decoded earlier in the same list, including one
                    // differing only in case, counts as loaded again without a second decode. A
                    // name that failed earlier is not cached, so it is tried again.
                    if (m_clips.ContainsKey(file))
                    {
                        Loaded++;
                        continue;
                    }

                    AudioClip clip = null;
                    string failure = null;
                    var path = Path.Combine(audioDir, file);

                    if (!File.Exists(path)) failure = "File not found in tracks folder";
                    else
                    {
                        var ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext == ".wav")
                        {
                            try { clip = LoadWav(file, path); if (clip == null) failure = "Unsupported WAV format"; }
                            catch (Exception e) { failure = e.Message; }
                        }
                        else if (ext == ".mp3")
                        {
                            AudioClip decoded = null;
                            // Unity runs the nested iterator to its end before this resumes. The
                            // callback fires only on success, so decoded stays null on any
                            // failure.
                            yield return LoadMp3(file, path, c => decoded = c);
                            clip = decoded;
                            if (clip == null) failure = "MP3 decode failed";
                        }
                        else failure = "Unsupported audio type " + ext;
                    }

                    if (clip != null)
                    {
                        UnityEngine.Object.DontDestroyOnLoad(clip);
                        m_clips[file] = clip;
                        Loaded++;
                    }
                    else
                    {
                        m_errors[file] = failure ?? "unknown error";
                        LastError = file + ": " + m_errors[file];
                        Failed++;
                        Jotunn.Logger.LogWarning("[Pebble] Failed to load track '" + file + "': " + m_errors[file]);
                    }
                }
            }
            finally
            {
                // Runs even when a decode throws out of the loop, so an exception does not leave
                // Loading set. onComplete below runs only after the loop finishes normally.
                Loading = false;
                CurrentFile = null;
                Pending = 0;
            }
            onComplete?.Invoke();
        }

        /// <summary>
        /// Walks RIFF chunks from offset 12, past the "RIFF", size and "WAVE" fields, taking the
        /// format from "fmt " and copying "data". Returns null for files under 44 bytes, non-RIFF
        /// files, missing data, a channel count outside 1 to 8, or a sample rate below 1.
        /// </summary>
        static AudioClip LoadWav(string name, string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 44) return null;
            if (!Tag(b, 0, "RIFF") || !Tag(b, 8, "WAVE")) return null;

            int fmt = 0, channels = 0, sampleRate = 0, bits = 0;
            byte[] data = null;
            int i = 12;
            while (i + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, i, 4);
                int len = BitConverter.ToInt32(b, i + 4);
                int body = i + 8;
                if (len < 0 || body > b.Length) break;
                // A chunk length that runs past the file end is clamped, so a truncated file still
                // yields the data it has.
                if (body + len > b.Length) len = b.Length - body;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    fmt = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    sampleRate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // For the extensible format, the actual format code is read from the start of
                    // the sub-format field at offset 24.
                    if (fmt == 0xFFFE && body + 26 <= b.Length) fmt = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    data = new byte[len];
                    Array.Copy(b, body, data, 0, len);
                }
                // Chunks are word-aligned, so an odd length is followed by one pad byte.
                i = body + len + (len & 1);
            }
            if (data == null || channels < 1 || channels > 8 || sampleRate < 1) return null;

            int bytesPerSample = bits / 8;
            if (bytesPerSample < 1) return null;
            int frameBytes = bytesPerSample * channels;
            // Worked case: 16-bit stereo with 1000 data bytes gives 2 bytes per sample, 4 per
            // frame, 250 frames and a 500-float interleaved buffer.
            int frames = data.Length / frameBytes;
            if (frames < 1) return null;

            var pcm = new float[frames * channels];
            for (int s = 0; s < pcm.Length; s++)
            {
                // Samples are read in interleaved order, each bytesPerSample wide. Trailing bytes
                // that do not fill a whole frame are never reached.
                int o = s * bytesPerSample;
                if (o + bytesPerSample > data.Length) break;
                pcm[s] = DecodeSample(data, o, fmt, bits);
            }
            var clip = AudioClip.Create(name, frames, channels, sampleRate, false);
            clip.SetData(pcm, 0);
            return clip;
        }

        /// <summary>
        /// Scales integer PCM to roughly -1 to 1: 8-bit data is unsigned around 128, and wider data
        /// is signed. Unsupported widths throw, which AddWav and LoadAll turn into an error
        /// message.
        /// </summary>
        static float DecodeSample(byte[] data, int offset, int format, int bits)
        {
            if (format == 3) return BitConverter.ToSingle(data, offset); // IEEE float
            switch (bits)
            {
                case 8: return (data[offset] - 128) / 128f;
                case 16: return BitConverter.ToInt16(data, offset) / 32768f;
                case 24:
                    {
                        int v = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
                        // Sign-extends the 24-bit value: bytes FF FF FF give 0xFFFFFF, which
                        // becomes -1 and decodes to about -0.00000012.
                        if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                        return v / 8388608f;
                    }
                case 32: return BitConverter.ToInt32(data, offset) / 2147483648f;
                default: throw new NotSupportedException(bits + "-bit WAV");
            }
        }

        static bool Tag(byte[] bytes, int offset, string tag)
        {
            if (offset + 4 > bytes.Length) return false;
            return bytes[offset] == tag[0] && bytes[offset + 1] == tag[1]
                && bytes[offset + 2] == tag[2] && bytes[offset + 3] == tag[3];
        }

        IEnumerator LoadMp3(string name, string path, Action<AudioClip> done)
        {
            string url = "file:///" + path.Replace('\\', '/').TrimStart('/');
            var request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Jotunn.Logger.LogWarning("[Pebble] MP3 '" + name + "' failed: " + request.error);
                request.Dispose();
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(request);
            // A request whose content yields no clip is disposed, and done is never called.
            if (clip == null) { request.Dispose(); yield break; }
            clip.name = name;
            // The request is kept alive alongside the clip until DisposeRequests is called.
            m_mp3Requests.Add(request);
            done(clip);
        }

        /// <summary>
        /// Disposes and forgets every kept request, skipping null entries.
        /// </summary>
        public void DisposeRequests()
        {
            foreach (var r in m_mp3Requests) r?.Dispose();
            m_mp3Requests.Clear();
        }
    }
}
