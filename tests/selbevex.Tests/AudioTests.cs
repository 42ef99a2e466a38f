using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using selbevex.AudioDecoder;
using selbevex.AudioEngine;
using selbevex.Helpers;
using selbevex.Screens;
using selbevex.Screens.Menus;
using static selbevex.NGPackStorage;

namespace selbevex.Tests;

/// <summary>The audio engine: decode, stretch, mix, effects, playback through MonoGame, the OGG render.</summary>
[Collection("game")]
public class AudioTests
{
    private const int Bpm = 100;
    private const int LoopFrames = 4 * 88200;                      // four bars at 120 BPM, played at 100 BPM
    private static readonly int Bar = MathHelpers.BpmToSamples(Bpm); // frames in one bar (one grid block)
    private static readonly Guid Product = new Guid("7a0d1e00-5a0d-4e57-8a0d-000000000005");

    // two loops whose tones move half a period a bar, so a wrong slice shows as a sign flip
    private static readonly short[] LoopA = Loop(45.25, 9000, 6000);
    private static readonly short[] LoopB = Loop(110.75, 7000, 9000);

    [Fact]
    public void PlayingASongSubmitsTheMixedStretchedLoops()
    {
        var host = GameHost.Instance;
        var song = WithLicensedPack(host, out var channelA, out var channelB);
        var (a, b) = (channelA, channelB);
        try
        {
            double reference = 0;
            var cases = new (string Name, Action Set, double GainA, double GainB)[]
            {
                ("both playing", () => { }, 1, 1),
                ("B muted", () => b.IsMuted = true, 1, 0),
                ("B solo", () => b.IsSolo = true, 0, 1),
                ("A's volume line at half (cubed)", () => SetLine(song.SafeGetBlock(0, a), 0, 0.375f), 0.125, 1),
            };
            foreach (var c in cases)
            {
                a.IsMuted = b.IsMuted = a.IsSolo = b.IsSolo = false;
                SetLine(song.SafeGetBlock(0, a), 0, 0.75f);
                c.Set();
                var buffer = host.Run(g =>
                {
                    g.PlaySong(0);
                    var first = g.AudioCore.BufferQueue.BufferQueue[0];
                    g.StopSong();
                    return first;
                });
                Assert.Equal(2 * Bar, buffer.Length);
                for (int side = 0; side < 2; side++)
                {
                    var (gainA, gainB, residual) = Fit(buffer, side, Stretched(LoopA, 1, side), Stretched(LoopB, 0, side));
                    if (reference == 0)
                        reference = gainA;
                    Assert.True(residual < 0.02, $"{c.Name}: the mix is not the stretched loops (residual {residual:0.000})");
                    Assert.True(Math.Abs(gainA - c.GainA * reference) < 0.03 * reference, $"{c.Name}, side {side}: A at {gainA / reference:0.000}");
                    Assert.True(Math.Abs(gainB - c.GainB * reference) < 0.03 * reference, $"{c.Name}, side {side}: B at {gainB / reference:0.000}");
                }
            }
            Assert.True(reference > 0.02);

            // the driver plays on, asks for the next bars, and OpenAL (its wave driver in tests) puts them out
            a.IsMuted = b.IsSolo = false;
            host.Run(g => g.PlaySong(0));
            Assert.True(host.FramesUntil(g => g.AudioCore.BufferQueue.BufferQueue.Count > 2 && g.AudioCore.AudioDriver.IsPlaying(), 10));
            host.FramesUntil(g => false, 0.5);
            Assert.True(OutputLevel(host) > 0.005, $"OpenAL put out {OutputLevel(host)}");
            host.Run(g => g.StopSong());
            host.FramesUntil(g => false, 0.5);
            var submitted = host.Run(g => g.AudioCore.BufferQueue.BufferQueue.Count);
            host.FramesUntil(g => false, 0.5);
            Assert.Equal(submitted, host.Run(g => g.AudioCore.BufferQueue.BufferQueue.Count));
            Assert.True(OutputLevel(host) < 0.0005);

            // the sequencer's Space plays from the cursor (bar 1 of 2); with Loop Song off the sequencer goes back to the
            // loop editor after the song's end (two bars at 200 BPM) and stays there
            var seen = host.Run(g => g.UserSettings.SeenHelps);
            var screen = host.Run(g =>
            {
                g.UserSettings.SeenHelps = new List<string> { "WELCOME", "ChangeLog___" + g.UpdateChecker.ActuallyVersionInstalled };
                g.Settings.LoopSong = false;
                song.BPM = 200;
                return new SequencerScreen(g.Assets) { CursX = 1 };
            });
            try
            {
                var (time, input) = (new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16)), new StateAwareInputState());
                foreach (var keys in new[] { new KeyboardState(), new KeyboardState(Keys.Space) })
                {
                    host.Run(g =>
                    {
                        screen.Update(time, g);
                        input.BeginUpdate(new InputState(false) { KeyboardState = keys, MouseState = default, MouseStatePosition = new Vector2(-1, -1), GamePadState = GamePadState.Default });
                        screen.UpdateInput(time, g, input);
                        input.EndUpdate();
                    });
                }
                var started = DateTime.Now;
                Assert.True(host.FramesUntil(g => { screen.Update(time, g); return screen.Mode == SequencerMode.LoopEditor; }, 10));
                Assert.InRange((DateTime.Now - started).TotalSeconds, 2.3, 5);
                host.Run(g => { for (int i = 0; i < 5; i++) screen.Update(time, g); });
                Assert.Equal(SequencerMode.LoopEditor, screen.Mode);
            }
            finally
            {
                host.Run(g => { g.Settings.LoopSong = true; g.UserSettings.SeenHelps = seen; });
            }
        }
        finally
        {
            Uninstall(host);
        }
    }

    [Fact]
    public void TheOggRenderDecodesBackToTheSongsLengthAndLevel()
    {
        var host = GameHost.Instance;
        WithLicensedPack(host, out _, out _);
        var ogg = Path.Combine(host.DataHome, "render.ogg");
        try
        {
            var pcm = host.Run(g =>
            {
                MenuActions.RenderSongToOgg(ogg);
                return new AudioCore(g, 0, true).RenderSongToPCM();
            });
            var frames = 2 * Bar + 705600 / 4;                       // two bars and the render's silent tail
            Assert.Equal(frames * 4, pcm.Length);

            using var reader = new NVorbis.VorbisReader(ogg);
            Assert.Equal(2, reader.Channels);
            Assert.Equal(44100, reader.SampleRate);
            Assert.InRange(reader.TotalSamples, frames - 1024, frames);  // the encoder drops the last partial 1024 frames
            var decoded = new float[reader.TotalSamples * 2];
            reader.ReadSamples(decoded, 0, decoded.Length);

            var rendered = new short[pcm.Length / 2];
            Buffer.BlockCopy(pcm, 0, rendered, 0, pcm.Length);
            for (int bar = 0; bar < 2; bar++)
            {
                var want = Rms(rendered.Skip(2 * bar * Bar).Take(2 * Bar).Select(s => (double)s));
                var got = Rms(decoded.Skip(2 * bar * Bar).Take(2 * Bar).Select(s => s * 32768.0));
                Assert.True(want > 100);
                Assert.InRange(got / want, 0.9, 1.1);
            }
            Assert.True(Rms(decoded.Skip(4 * Bar + 8820).Select(s => s * 32768.0)) < 10);
        }
        finally
        {
            Uninstall(host);
        }
    }

    [Fact]
    public void AnAmplifierTurnedDownOnAChannelRendersThatChannelLower()
    {
        var host = GameHost.Instance;
        var song = WithLicensedPack(host, out var a, out _);
        try
        {
            var pcm = host.Run(g =>
            {
                // ProLanes on, an Amplifier on A with its Volume slider (the lane's override) at 0.1
                song.UsingProAutomation = true;
                a.Effectors.Add(new SongData.SerializableEffectorShim { EffectorName = "Amplifier" });
                a.SyncEffectorLanes();
                a.AutomationLanes.Single(l => l.Effector == "Amplifier" && l.EffectorParam == 0).OverrideValue = 0.1f;
                return new AudioCore(g, 0, true).RenderSongToPCM();
            });
            var rendered = new short[2 * Bar];                     // bar 0, where A and B both play
            Buffer.BlockCopy(pcm, 0, rendered, 0, rendered.Length * 2);
            for (int side = 0; side < 2; side++)
            {
                var (gainA, gainB, residual) = Fit(rendered, side, Stretched(LoopA, 1, side), Stretched(LoopB, 0, side));
                Assert.True(residual < 0.02, $"side {side}: the render is not the loops (residual {residual:0.000})");
                Assert.InRange(gainA / gainB, 0.09, 0.11);
            }
        }
        finally
        {
            Uninstall(host);
        }
    }

    [Fact]
    public void WavAndWavPackLoopsDecodeToTheSameSamples()
    {
        var samples = TestPack.Tone(10000, 441, 12000);
        for (int i = 0; i < 10000; i++)
            samples[2 * i + 1] = (short)(-samples[2 * i] / 3);
        var wav = TestPack.Wav(samples);
        // a LIST chunk before "data", as many editors write it: the decoder walks the chunks
        var list = Encoding.ASCII.GetBytes("LIST").Concat(BitConverter.GetBytes(6)).Concat(new byte[6]).ToArray();
        wav = wav.Take(36).Concat(list).Concat(wav.Skip(36)).ToArray();
        var toc = Path.Combine(Path.GetTempPath(), $"decode-{Guid.NewGuid()}.toc");
        TestPack.Write(toc, new Dictionary<string, byte[]>
        {
            ["\\01_breaks\\000_Tone~Me\\01_Tone.wav"] = wav,
            ["\\01_breaks\\000_Tone~Me\\02_Tone.wv"] = WavPack.Encode(samples),
        });

        var fromWav = AudioDecoderManager.DecodeFile(toc + "\\01_breaks\\000_Tone~Me\\01_Tone.wav");
        var fromWv = AudioDecoderManager.DecodeFile(toc + "\\01_breaks\\000_Tone~Me\\02_Tone.wv");

        var left = new short[10000];
        Buffer.BlockCopy(fromWav.leftBytes, 0, left, 0, 20000);
        Assert.Equal(Enumerable.Range(0, 10000).Select(i => samples[2 * i]), left);
        Assert.Equal(fromWav.leftBytes, fromWv.leftBytes);
        Assert.Equal(fromWav.rightBytes, fromWv.rightBytes);
        Assert.NotEqual(fromWav.leftBytes, fromWav.rightBytes);
        Assert.True(AudioDecoderManager.IsSupportedExtension("wv"));
        Assert.False(AudioDecoderManager.IsSupportedExtension("loopNames.txt"));
    }

    [Fact]
    public void FilterCrusherClipperAndTriggerFxChangeTheSamplesAsNamed()
    {
        var host = GameHost.Instance;
        var low = Mono(200, 8000);
        var high = Mono(6000, 8000);
        host.Run(g =>
        {
            var core = new AudioCore(g, 0, true);   // as the renders create it
            // a new channel's lines: red rate crusher, blue low pass; the red line (automation 1) drives the red
            // filter, the blue line (automation 2) the blue one, by 1 - line^3; a line at 1 leaves the sound alone
            short[] Through(short[] input, FilterDo red = FilterDo.RateCrush, float redLine = 1, FilterDo blue = FilterDo.LowPass, float blueLine = 1, Action<SongData.BlockData> fx = null)
            {
                var channel = new SongData.Channel { RedFilter = red, BlueFilter = blue };
                var block = new SongData.BlockData { Loop = Guid.NewGuid() };
                SetLine(block, 1, redLine);
                SetLine(block, 2, blueLine);
                fx?.Invoke(block);
                return core.GetAutomatedShortArray(g.MasterSong, block, channel, NGLoopModel.ChannelRequired.Left, (short[])input.Clone(), 0);
            }

            // blue low pass near 1.4 kHz, red high pass near 3.7 kHz
            Assert.InRange(Rms(Through(low, blueLine: 0.3f)) / Rms(Through(low)), 0.8, 1.2);
            Assert.InRange(Rms(Through(high, blueLine: 0.3f)) / Rms(Through(high)), 0, 0.15);
            Assert.InRange(Rms(Through(low, FilterDo.HighPass, 0.5f)) / Rms(Through(low)), 0, 0.1);
            Assert.InRange(Rms(Through(high, FilterDo.HighPass, 0.5f)) / Rms(Through(high)), 0.7, 2);

            // bit crusher: amount 0.875 keeps multiples of 28*128 only
            var bits = Through(low, FilterDo.BitCrush, 0.5f);
            Assert.All(bits, s => Assert.Equal(0, s % (28 * 128)));
            Assert.Contains(bits, s => s != 0);

            // rate crusher: each sample is held for 28 samples
            var rate = Through(high, redLine: 0.5f);
            Assert.All(Enumerable.Range(0, rate.Length).Where(i => i % 28 > 1), i => Assert.Equal(rate[i - 1], rate[i]));
            Assert.Contains(Enumerable.Range(28, 28 * 20), i => i % 28 == 1 && rate[i] != rate[i - 28]);

            // clipper on the blue line: clips at 1/8 of full scale, then brings the level back up
            var clipped = Through(Mono(200, 30000), blue: FilterDo.Clipper, blueLine: 0.5f);
            Assert.InRange(clipped.Max(s => Math.Abs((int)s)), 32000, 32768);
            Assert.True(clipped.Count(s => Math.Abs((int)s) >= 32000) > clipped.Length / 2);

            // TriggerFX: Reverse (48) on slice 1, PitchUp (1) by 12 notes on slice 2, slices 0 and 3 untouched
            var tone = Mono(441, 8000);
            var plain = Through(tone);
            var fxed = Through(tone, fx: block =>
            {
                block.SliceModel[1].TriggerFx.Add(new SongData.TriggerFXData { Id = 48 });
                block.SliceModel[2].TriggerFx.Add(new SongData.TriggerFXData { Id = 1, Param = 12 });
            });
            var slice = tone.Length / 4;
            Assert.Equal(plain.Take(slice), fxed.Take(slice));
            Assert.Equal(plain.Skip(slice).Take(slice).Reverse(), fxed.Skip(slice).Take(slice));
            Assert.InRange(Crossings(fxed, 2 * slice + 1000, 8000) / (double)Crossings(plain, 2 * slice + 1000, 8000), 1.9, 2.1);
            Assert.Equal(plain.Skip(3 * slice), fxed.Skip(3 * slice));

            // Shuffle 1 (13) on slice 0: the slice's quarters in the order 2, 1, 3, 0
            var shuffled = Through(tone, fx: block => block.SliceModel[0].TriggerFx.Add(new SongData.TriggerFXData { Id = 13 }));
            var q = (slice - slice % 4) / 4 - (slice - slice % 4) / 4 % 4;
            Assert.Equal(new[] { 2, 1, 3, 0 }.SelectMany(k => plain.Skip(k * q).Take(q)), shuffled.Take(4 * q));
        });
    }

    // ---- the licensed pack and the song ----

    /// <summary>
    /// Installs a pack of two loops (A: a WAV "breaks" loop, B: a WavPack "bass" loop), grants its product to the
    /// game's user on the valleVio stand-in (signing the game in first if it is not), lets NGPackStorage sync as Pack
    /// Sync does, and makes the master song: BPM 100, A at bar 0 (slice 1), B at bars 0 (slice 0) and 1 (slice 3).
    /// </summary>
    private static SongData WithLicensedPack(GameHost host, out SongData.Channel a, out SongData.Channel b)
    {
        var user = ValleVioTests.EnsureSignedIn();
        foreach (var file in PackFiles(host))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            TestPack.Write(file, new Dictionary<string, byte[]>
            {
                ["/71_taudioA_breaks/000_Tones~Taudio/01_ToneA.wav"] = TestPack.Wav(LoopA),
                ["/72_taudioB_bass/000_Tones~Taudio/01_ToneB.wv"] = WavPack.Encode(LoopB),
            });
        }
        host.ValleVio.Http.PostAsync($"test/grant?user={Uri.EscapeDataString(user)}&product={Product}", null).Result.EnsureSuccessStatusCode();

        SongData.Channel chA = null, chB = null;
        var made = host.Run(g =>
        {
            g.NGPackStorage.ReSync(g);
            var song = new SongData(true) { BPM = Bpm };
            SongData.Channel Add(string type, params (int X, int Slice)[] blocks)
            {
                var channelType = g.NGPackStorage.ChannelTypes.Single(ct => ct.ProductId == Product && ct.ChannelType == type);
                var pack = channelType.Packs.Single();
                var channel = new SongData.Channel { ChannelFormat = channelType.Name, Position = song.Channels.Count - 1 };
                song.Channels.Add(channel);
                foreach (var (x, slice) in blocks)
                {
                    var loop = pack.Loops.Single();
                    song.SafeSetBlock(x, channel, new SongData.BlockData { Pack = pack.PackId, Loop = loop.Id, BetterLoop = loop.BetterId, Slice = slice }, true);
                }
                return channel;
            }
            chA = Add("breaks", (0, 1));
            chB = Add("bass", (0, 0), (1, 3));
            song.DoSongEnd();
            previousSong = g.MasterSong;
            g.MasterSong = song;
            return song;
        });
        a = chA;
        b = chB;
        return made;
    }

    private static SongData previousSong;

    private static void Uninstall(GameHost host)
    {
        foreach (var file in PackFiles(host))
            File.Delete(file);
        host.Run(g =>
        {
            g.StopSong();
            g.MasterSong = previousSong ?? g.MasterSong;
            g.NGPackStorage.ReSync(g);
        });
    }

    // the pack on the stand-in (so that it is a product of its catalogue) and in the game's pack folder
    private static string[] PackFiles(GameHost host) => new[]
    {
        Path.Combine(host.DataHome, "valleVio", "packs", $"Audio_Tests__{Product}.toc"),
        Path.Combine(host.Run(g => g.Settings.PackStorageLocation), $"Audio_Tests__{Product}.toc"),
    };

    private static void SetLine(SongData.BlockData block, int line, float value)
    {
        foreach (var part in block.AutomationSystem[line].Automation)
            part.Start = part.End = value;
        block.AutomationSystem[line].VertexValid = false;
    }

    // ---- signals ----

    private static short[] Loop(double hz, double left, double right)
    {
        var s = new short[2 * LoopFrames];
        for (int i = 0; i < LoopFrames; i++)
        {
            var phase = 2 * Math.PI * hz * i / 44100;
            s[2 * i] = (short)(left * Math.Sin(phase));
            s[2 * i + 1] = (short)(right * Math.Sin(phase + 1));
        }
        return s;
    }

    private static short[] Mono(double hz, short amplitude) => TestPack.Tone(44100, hz, amplitude).Where((s, i) => i % 2 == 0).ToArray();

    /// <summary>One side of one slice (bar) of a loop stretched from LoopFrames to four bars, sample by sample.</summary>
    private static double[] Stretched(short[] loop, int slice, int side) =>
        Enumerable.Range(slice * Bar, Bar).Select(k => (double)loop[2 * (int)((double)k / (4 * Bar) * LoopFrames) + side]).ToArray();

    /// <summary>Least squares: one side of the buffer as gainA * a + gainB * b, and the part left over (relative).</summary>
    private static (double GainA, double GainB, double Residual) Fit(short[] buffer, int side, double[] a, double[] b)
    {
        double aa = 0, ab = 0, bb = 0, am = 0, bm = 0, mm = 0;
        for (int i = 0; i < a.Length; i++)
        {
            double m = buffer[2 * i + side];
            aa += a[i] * a[i]; ab += a[i] * b[i]; bb += b[i] * b[i]; am += a[i] * m; bm += b[i] * m; mm += m * m;
        }
        var det = aa * bb - ab * ab;
        var gainA = (am * bb - bm * ab) / det;
        var gainB = (bm * aa - am * ab) / det;
        double rest = 0;
        for (int i = 0; i < a.Length; i++)
        {
            var r = buffer[2 * i + side] - gainA * a[i] - gainB * b[i];
            rest += r * r;
        }
        return (gainA, gainB, Math.Sqrt(rest / Math.Max(mm, 1)));
    }

    /// <summary>The level (RMS, full scale 1) of the last quarter second that OpenAL Soft's wave driver wrote (32-bit float).</summary>
    private static double OutputLevel(GameHost host)
    {
        using var file = new FileStream(Path.Combine(host.DataHome, "mix.wav"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[256];
        file.Read(header, 0, header.Length);
        Assert.Equal(32, BitConverter.ToInt16(header, 34));
        var data = 12;
        while (Encoding.ASCII.GetString(header, data, 4) != "data")
            data += 8 + BitConverter.ToInt32(header, data + 4);
        var tail = new byte[BitConverter.ToInt32(header, 24) / 4 * BitConverter.ToInt16(header, 32)];
        file.Seek(data + 8 + (file.Length - data - 8) / 8 * 8 - tail.Length, SeekOrigin.Begin);
        file.ReadExactly(tail);
        return Rms(Enumerable.Range(0, tail.Length / 4).Select(i => (double)BitConverter.ToSingle(tail, 4 * i)));
    }

    private static double Rms(IEnumerable<double> s) => Math.Sqrt(s.Select(x => x * x).DefaultIfEmpty().Average());

    private static double Rms(short[] s) => Rms(s.Select(x => (double)x));

    private static int Crossings(short[] s, int from, int count) => Enumerable.Range(from + 1, count - 1).Count(i => s[i - 1] < 0 && s[i] >= 0);

    /// <summary>Writes WavPack data of 16-bit stereo samples through Debian's libwavpack (test data only).</summary>
    private static class WavPack
    {
        private delegate int BlockOutput(IntPtr id, IntPtr data, int count);

        [DllImport("libwavpack.so.1")] private static extern IntPtr WavpackOpenFileOutput(BlockOutput blockOutput, IntPtr wv, IntPtr wvc);
        [DllImport("libwavpack.so.1")] private static extern int WavpackSetConfiguration(IntPtr wpc, IntPtr config, uint totalSamples);
        [DllImport("libwavpack.so.1")] private static extern int WavpackPackInit(IntPtr wpc);
        [DllImport("libwavpack.so.1")] private static extern int WavpackPackSamples(IntPtr wpc, int[] samples, uint count);
        [DllImport("libwavpack.so.1")] private static extern int WavpackFlushSamples(IntPtr wpc);
        [DllImport("libwavpack.so.1")] private static extern IntPtr WavpackCloseFile(IntPtr wpc);

        public static byte[] Encode(short[] interleavedStereo)
        {
            var output = new MemoryStream();
            BlockOutput write = (id, data, count) =>
            {
                var block = new byte[count];
                Marshal.Copy(data, block, 0, count);
                output.Write(block);
                return 1;
            };
            var frames = (uint)(interleavedStereo.Length / 2);
            var wpc = WavpackOpenFileOutput(write, IntPtr.Zero, IntPtr.Zero);
            var config = Marshal.AllocHGlobal(256);   // WavpackConfig
            Marshal.Copy(new byte[256], 0, config, 256);
            Marshal.WriteInt32(config, 8, 16);        // bits_per_sample
            Marshal.WriteInt32(config, 12, 2);        // bytes_per_sample
            Marshal.WriteInt32(config, 28, 2);        // num_channels
            Marshal.WriteInt32(config, 44, 44100);    // sample_rate
            Marshal.WriteInt32(config, 48, 3);        // channel_mask: front left and right
            Assert.NotEqual(0, WavpackSetConfiguration(wpc, config, frames));
            Marshal.FreeHGlobal(config);
            WavpackPackInit(wpc);
            WavpackPackSamples(wpc, interleavedStereo.Select(s => (int)s).ToArray(), frames);
            WavpackFlushSamples(wpc);
            WavpackCloseFile(wpc);
            GC.KeepAlive(write);
            return output.ToArray();
        }
    }
}
