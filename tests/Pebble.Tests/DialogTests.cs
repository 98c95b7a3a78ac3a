/*
 * Tests for the companion's dialog lines and their audio clips. The dialog file in
 * PebbleHost.DialogDir is written before PebbleHost.Restart so the plug-in reads it on start. Clip
 * loading completes within the frames PebbleHost.Step runs. One test checks that a greeting is
 * shown above the companion and played with its clip when the window opens. A second checks how a
 * user's file is merged with the built-in lines, and how an unreadable one is backed up and
 * replaced. A third builds WAV files byte by byte and checks the samples ClipLibrary decodes from
 * each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Pebble;
using UnityEngine;
using Xunit;

namespace Pebble.Tests
{
    public class DialogTests : IDisposable
    {
        /// <summary>
        /// Runs after every test, even a failing one, so the next test's Start begins from a
        /// stopped host.
        /// </summary>
        public void Dispose() => PebbleHost.Stop();

        static string DialogPath => Path.Combine(PebbleHost.DialogDir, "pebble_dialog.json");

        [Fact]
        public void AGreetingWithAnMp3ClipIsShownAbovePebbleAndPlayedOnItsSource()
        {
            PebbleHost.Start();
            // Every greeting keeps its text but points at hello.mp3, so whichever greeting is
            // picked has a clip.
            var greetings = PebbleDialog.Data.Greeting.Select(l => new DialogLine { Text = l.Text, AudioFile = "hello.mp3" }).ToList();
            var data = new PebbleDialogData { Greeting = greetings };
            // gone.wav is never copied into the audio folder, so loading it fails.
            data.Broke.Add(new DialogLine { Text = "No coin, no steel.", AudioFile = "gone.wav" });
            File.WriteAllText(DialogPath, JsonConvert.SerializeObject(data));
            // The mp3 is taken from the test output's data folder.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "hello.mp3"), Path.Combine(PebbleDialog.AudioDir, "hello.mp3"));
            PebbleHost.Restart();
            // Restart reads the edited file. Two frames give the clip loader time to finish.
            PebbleHost.Step(2);

            // All greetings share hello.mp3, yet only 1 clip is counted as loaded, so files are
            // loaded once each. The 1 failure is gone.wav.
            Assert.True(PebbleHost.Logged("Loaded 1 audio clips, 1 failed."));
            Assert.Equal("File not found in tracks folder", PebbleDialog.Clips.ErrorFor("gone.wav"));
            // The test file is a 440 Hz tone at half volume, a quarter second long, mono, 22050 Hz.
            AudioClip clip = PebbleDialog.Clips.Get("hello.mp3");
            Assert.Equal((1, 22050), (clip.channels, clip.frequency));
            Assert.InRange(clip.length, 0.25f, 0.4f);
            var pcm = new float[clip.samples];
            clip.GetData(pcm, 0);
            // A peak between 0.4 and 0.6 matches the half-volume tone.
            Assert.InRange(pcm.Max(), 0.4f, 0.6f);

            PebbleCompanion pebble = Window.Open();

            Chat.NpcText said = Chat.instance.GetNpcTextInfo(pebble.gameObject);
            Assert.Contains(said.m_text, greetings.Select(l => l.Text));
            // A positive y offset places the chat text above the companion.
            Assert.True(said.m_offset.y > 0f);
            var source = pebble.GetComponent<AudioSource>();
            // The source plays the very clip object held by the library, not a copy loaded again.
            Assert.Same(clip, source.clip);
            Assert.True(source.isPlaying);
            Assert.Same(AudioMan.instance.m_ambientMixer, source.outputAudioMixerGroup);
        }

        [Fact]
        public void TheUsersDialogFileIsMergedWithTheDefaultsAndAnUnreadableOneIsReplaced()
        {
            PebbleHost.Start();
            // The user's file has two greetings, three random lines and no Broke section.
            File.WriteAllText(DialogPath, @"{
  ""Greeting"": [ { ""Text"": ""Hail, stonefriend."", ""AudioFile"": ""hail.wav"" },
                  { ""Text"": ""Ah, another dead warrior looking for shiny things to die in."", ""AudioFile"": ""dead.mp3"" } ],
  ""Random"": [ { ""Text"": ""Just because I'm made of stone doesn't mean I can't feel the drafts in here."" },
                { ""Text"": ""If another neck wanders in here, I'm throwing a rock at it."" },
                { ""Text"": ""Mind the anvil."", ""AudioFile"": ""anvil.wav"" } ]
}");
            PebbleHost.Restart();

            var saved = JsonConvert.DeserializeObject<PebbleDialogData>(File.ReadAllText(DialogPath));
            // The replaced file below holds 7 built-in greetings. Seven plus the new "Hail" line
            // gives 8, so the "dead warrior" line matched a built-in one and only took the user's
            // audio link.
            Assert.Equal(8, saved.Greeting.Count);
            Assert.Equal("hail.wav", saved.Greeting.Single(l => l.Text == "Hail, stonefriend.").AudioFile);
            Assert.Equal("dead.mp3", saved.Greeting.Single(l => l.Text.StartsWith("Ah, another dead warrior")).AudioFile);
            Assert.Equal(8, saved.Random.Count);
            // "Mind the anvil." is kept with its audio link.
            Assert.Equal("anvil.wav", saved.Random.Single(l => l.Text == "Mind the anvil.").AudioFile);
            Assert.DoesNotContain(saved.Random, l => l.Text.Contains("drafts") || l.Text.Contains("throwing a rock"));
            // Broke is missing from the user's file, and the saved file has 9 lines there.
            Assert.Equal(9, saved.Broke.Count);
            // The data in memory matches what was saved.
            Assert.Equal(8, PebbleDialog.Data.Greeting.Count);

            // Cutting off the closing brace and adding a comma leaves JSON that cannot be parsed.
            string damaged = File.ReadAllText(DialogPath).TrimEnd().TrimEnd('}') + ",";
            File.WriteAllText(DialogPath, damaged);
            PebbleHost.Restart();

            Assert.True(PebbleHost.Logged("Failed to load dialog config"));
            saved = JsonConvert.DeserializeObject<PebbleDialogData>(File.ReadAllText(DialogPath));
            // The unreadable file is replaced by the built-in lines: 7 greetings, no user line,
            // and every audio link empty.
            Assert.Equal(7, saved.Greeting.Count);
            Assert.DoesNotContain(saved.Greeting, l => l.Text == "Hail, stonefriend.");
            Assert.All(saved.Greeting.Concat(saved.Random), l => Assert.Equal("", l.AudioFile));
            // The user's own lines and audio links are kept beside it.
            Assert.Equal(damaged, File.ReadAllText(DialogPath + ".bak"));
        }

        [Fact]
        public void WavFilesDecodeEachSampleFormatAndA12BitFileFails()
        {
            // A bare ClipLibrary is used below, so the test does not rely on PebbleDialog.Clips.
            PebbleHost.Start(false);
            // 16-bit samples divide by 32768: -32768 gives -1, 16384 gives 0.5, 32767 gives
            // 32767/32768 and -1 gives -1/32768.
            byte[] s16 = Bytes(w => { w.Write((short)-32768); w.Write((short)16384); w.Write((short)32767); w.Write((short)-1); });
            byte[] f32 = Bytes(w => { w.Write(0.25f); w.Write(-0.75f); });
            var files = new Dictionary<string, byte[]>
            {
                ["u8.wav"] = Wav(1, 1, 8, new byte[] { 0, 128, 255 }),
                ["s16.wav"] = Wav(1, 2, 16, s16),
                ["s24.wav"] = Wav(1, 1, 24, new byte[] { 0, 0, 0x80, 0, 0, 0x40, 0xFF, 0xFF, 0xFF }),
                ["f32.wav"] = Wav(3, 1, 32, f32),
                // Extensible, with the float sub-format: read as integers it would give other values.
                ["ext.wav"] = Wav(0xFFFE, 1, 32, f32),
                // A 3-byte chunk and its pad byte before the data.
                ["padded.wav"] = Wav(1, 1, 16, s16, Bytes(w => { w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 }); })),
                // The data chunk says 100 bytes; 6 are there.
                ["short.wav"] = Wav(1, 1, 16, s16.Take(6).ToArray(), dataLength: 100),
                ["twelve.wav"] = Wav(1, 1, 12, new byte[] { 1, 2, 3, 4 }),
            };
            foreach (var f in files) File.WriteAllBytes(Path.Combine(PebbleDialog.AudioDir, f.Key), f.Value);

            var library = new ClipLibrary();
            bool done = false;
            // LoadAll runs as a coroutine on the plug-in, and the callback records that it
            // finished.
            PebbleHost.Plugin.StartCoroutine(library.LoadAll(files.Keys, PebbleDialog.AudioDir, () => done = true));
            PebbleHost.Step();

            Assert.True(done);
            // Seven files decode and only twelve.wav fails.
            Assert.Equal((7, 1), (library.Loaded, library.Failed));
            Assert.Equal(new[] { -1f, 0f, 127 / 128f }, Samples(library.Get("u8.wav")));
            AudioClip stereo = library.Get("s16.wav");
            Assert.Equal((2, 2, 8000), (stereo.samples, stereo.channels, stereo.frequency));
            Assert.Equal(new[] { -1f, 0.5f, 32767 / 32768f, -1 / 32768f }, Samples(stereo));
            Assert.Equal(new[] { -1f, 0.5f, -1 / 8388608f }, Samples(library.Get("s24.wav")));
            Assert.Equal(new[] { 0.25f, -0.75f }, Samples(library.Get("f32.wav")));
            Assert.Equal(new[] { 0.25f, -0.75f }, Samples(library.Get("ext.wav")));
            Assert.Equal(new[] { -1f, 0.5f, 32767 / 32768f, -1 / 32768f }, Samples(library.Get("padded.wav")));
            // Only the 6 bytes that are there, three samples, are decoded, rather than the 100 the
            // header claims.
            Assert.Equal(new[] { -1f, 0.5f, 32767 / 32768f }, Samples(library.Get("short.wav")));
            Assert.Null(library.Get("twelve.wav"));
            Assert.Equal("12-bit WAV", library.ErrorFor("twelve.wav"));
            // The failure is recorded per file and logged with the same reason.
            Assert.True(PebbleHost.Logged("Failed to load track 'twelve.wav': 12-bit WAV"));
        }

        /// <summary>
        /// samples counts frames per channel, so it is multiplied by channels to read every
        /// interleaved value, for example 2 × 2 = 4 for the stereo file.
        /// </summary>
        static float[] Samples(AudioClip clip)
        {
            var data = new float[clip.samples * clip.channels];
            clip.GetData(data, 0);
            return data;
        }

        static byte[] Bytes(Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            // The writer is disposed first so everything it wrote is flushed. ToArray still works
            // on the MemoryStream after the writer has closed it.
            using (var w = new BinaryWriter(stream)) write(w);
            return stream.ToArray();
        }

        // A RIFF/WAVE file at 8000 Hz: fmt chunk (40 bytes for the extensible tag, whose
        // sub-format is float), any extra chunk, then the data chunk.
        static byte[] Wav(int format, int channels, int bits, byte[] data, byte[] extra = null, int dataLength = -1)
        {
            // 0xFFFE is the extensible format tag, which carries its real sample type in a
            // sub-format field.
            bool extensible = format == 0xFFFE;
            byte[] body = Bytes(w =>
            {
                w.Write("WAVE".ToCharArray());
                w.Write("fmt ".ToCharArray());
                // The fmt chunk is 16 bytes, or 40 for extensible: 16, plus 2 for the extra-size
                // field, plus its 22 bytes.
                w.Write(extensible ? 40 : 16);
                w.Write((ushort)format);
                w.Write((ushort)channels);
                w.Write(8000);
                // Byte rate is 8000 × channels × bits / 8, for example 32000 for the stereo 16-bit
                // file.
                w.Write(8000 * channels * bits / 8);
                // Block align is the bytes in one frame across all channels.
                w.Write((ushort)(channels * bits / 8));
                w.Write((ushort)bits);
                if (extensible)
                {
                    w.Write((ushort)22);
                    w.Write((ushort)bits);
                    w.Write(4);
                    // The sub-format's first two bytes carry 3, the tag the plain float file uses
                    // in its format field.
                    w.Write((ushort)3);
                    w.Write(new byte[] { 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71 });
                }
                if (extra != null) w.Write(extra);
                w.Write("data".ToCharArray());
                // dataLength lets the header claim more data than is written, as the short file
                // needs.
                w.Write(dataLength < 0 ? data.Length : dataLength);
                w.Write(data);
            });
            // The RIFF size counts everything after itself, starting with "WAVE".
            return Bytes(w => { w.Write("RIFF".ToCharArray()); w.Write(body.Length); w.Write(body); });
        }
    }
}
