/*
 * Renders a block-based song into interleaved 16-bit stereo PCM, both for live playback through an
 * audio driver and for export as raw PCM, Ogg or MP3. On the normal path GetBuffer renders one
 * block: the master channel's GetLoop pulls in a sub-mix of every other channel, each shaped by
 * GetAutomatedShortArray and sidechain ducking, and MixDown sums them under the shared Limiter
 * gain. With pro automation, VirtualRender instead streams small per-channel windows from a cached
 * block, through effectors, into NewMixDown. Callbacks passed to the driver start tasks that
 * render and submit the next buffer. RenderPosition, proRenderPos, Limiter, peak tables and echo
 * caches all persist between calls, so echo and limiter state carries from one render into the
 * next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using selbevex.AudioEngine.AudioDrivers;
using selbevex.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static selbevex.NGPackStorage;
using CSCore.DSP;
using Microsoft.Xna.Framework;
using SolmeTro;
using QRCoder;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using MathHelper = Microsoft.Xna.Framework.MathHelper;

namespace selbevex.AudioEngine
{
    public class AudioCore
    {
        private const int RequiredBufferSize = 32768;
        private const int SubBuffers = 4;
        /// <summary>
        /// Holds the interleaved stereo buffers submitted for playback, so that the time since
        /// playback started can be mapped to samples for drawing. Both time-based readers consume
        /// the same queue. Whichever call finds the play position past the head buffer removes that
        /// buffer and adds its length to ShortsDisposed.
        /// </summary>
        public class BufferQueueSystem
        {
            /// <summary>
            /// Oldest buffer first. The time-based methods read only the head, and AddBuffer
            /// appends at the tail in render order.
            /// </summary>
            public List<short[]> BufferQueue = new List<short[]>();
            /// <summary>
            /// Total shorts in the buffers already removed from the queue. Subtracting it from the
            /// elapsed-time short count gives the offset inside the current head buffer.
            /// </summary>
            public int ShortsDisposed = 0;
            public void AddBuffer(short[] buffer)
            {
                BufferQueue.Add(buffer);
            }
            /// <summary>
            /// Plots one frame of the head buffer, starting at the current play point. frameBytes
            /// is the short count for frameSize at 44.1 samples per millisecond times two channels,
            /// so 20 ms gives 1764. Every sixth short is plotted. Its x is its offset divided by
            /// frameBytes, and its y is 0.5 plus the sample scaled by 1.5 over full scale.
            /// </summary>
            public ColouredLinePointList GetWaveForm(DateTime songStarted, TimeSpan frameSize, Microsoft.Xna.Framework.Color cll)
            {

                var frameBytes = (int)(44.1f * frameSize.TotalMilliseconds * 2);

                var points = new ColouredLinePointList();
                points.Points = new List<ColouredLinePointList.ColouredLinePoint>();
                if (BufferQueue.Count == 0)
                {
                    return points;
                }
                var offSet = 0;
                var diff = (DateTime.Now - songStarted);

                // Shorts that should have played since songStarted, at 44100 frames per second
                // times two channels. For example, 1.5 s gives 132300. ShortsDisposed is then
                // subtracted so the value indexes into the head buffer.
                var byteCount = (int)(44100 * diff.TotalSeconds * 2);
                byteCount -= ShortsDisposed;

                if (BufferQueue.Count == 0)
                {
                    return points;
                }

                var frame = BufferQueue.First();
                var goSize = frameBytes;

                // Clamps the frame to what is left in the head buffer. A length of 100000 and a
                // byteCount of 99000 give a goSize of 1000. If byteCount is already past the end,
                // goSize is negative, the loop does not run, and the head is dropped below.
                if (frameBytes > frame.Length - byteCount)
                {
                    goSize = frame.Length - byteCount;
                }

                var track = 0;
                var increase = 6;

                for (var i = byteCount; i < byteCount + goSize; i += increase)
                {

                    // Indices outside the head buffer are skipped, but offSet still advances, so
                    // the plotted points keep their x positions within the frame.
                    if (i < frame.Length && i > -1)
                    {
                        // A sample of 16384 gives y = 0.5 + 0.5 * 1.5 = 1.25. Positive full scale
                        // maps to 2.0 and negative full scale to about -1.0.
                        points.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2((float)offSet / frameBytes,
                        (float)(0.5f + (frame[i] / 32767f * 1.5f))), cll));
                        // track counts two per plotted point. Only byteCount plus track is tested
                        // against the head buffer's length below.
                        track += 2;
                    }
                    offSet = offSet + increase;

                }
                byteCount += track;

                // Once the read point reaches the end of the head buffer, the buffer is removed
                // and its length is moved into ShortsDisposed, so the next call continues in the
                // following buffer.
                if (byteCount >= frame.Length)
                {
                    ShortsDisposed += frame.Length;
                    BufferQueue.Remove(frame);
                }

                frameBytes -= goSize;

                return points;
            }

            /// <summary>
            /// Plots every sample of data with the same y mapping as the time-based overload.
            /// offSet grows by 6 per sample while the divisor is the sample count, so with 1000
            /// samples the last x is 5994 / 1000 = 5.994.
            /// </summary>
            public ColouredLinePointList GetWaveForm(short[] data, Microsoft.Xna.Framework.Color cll)
            {
                var frameBytes = data.Length;

                var points = new ColouredLinePointList();
                points.Points = new List<ColouredLinePointList.ColouredLinePoint>();
                var increase = 6;
                var offSet = 0;
                for (var i = 0; i < data.Length; i++)
                {
                    points.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2((float)offSet / frameBytes,
                        (float)(0.5f + (data[i] / 32767f * 1.5f))), cll));
                    offSet = offSet + increase;
                }

                return points;
            }

            /// <summary>
            /// Returns frameBytes samples from the head buffer as floats in roughly -1 to 1,
            /// starting at the current play point. Slots past the end of the head buffer stay 0. It
            /// advances and trims the queue the same way as the time-based GetWaveForm, so the two
            /// share consumption of the head buffer.
            /// </summary>
            public float[] GetBufferFloats(DateTime songStarted, TimeSpan frameSize)
            {

                int frameBytes = (int)(44.1f * frameSize.TotalMilliseconds * 2);
                float[] result = new float[frameBytes];

                if (BufferQueue.Count == 0)
                {
                    return result;
                }
                int offSet = 0;
                var diff = (DateTime.Now - songStarted);

                int byteCount = (int)(44100 * diff.TotalSeconds * 2);
                byteCount -= this.ShortsDisposed;

                if (BufferQueue.Count == 0)
                {
                    return result;
                }

                short[] frame = this.BufferQueue.First();
                int goSize = frameBytes;

                if (frameBytes > frame.Length - byteCount)
                {
                    goSize = frame.Length - byteCount;
                }

                int track = 0;

                int increase = 1;

                for (int i = byteCount; i < byteCount + goSize; i += increase)
                {

                    if (i < frame.Length && i > -1)
                    {
                        if (offSet < 0)
                        {

                        }
                        else
                        {
                            // offSet starts at 0 and grows by one per index, so result is filled
                            // from its start. For example, a short of -16384 becomes about -0.5.
                            result[offSet] = (float)frame[i] / 32767f;
                            track = track + 2;
                        }
                    }
                    offSet = offSet + increase;

                }
                byteCount += track;

                if (byteCount >= frame.Length)
                {
                    ShortsDisposed += frame.Length;
                    BufferQueue.Remove(frame);
                }

                frameBytes -= goSize;

                return result;
            }
        }
        /// <summary>
        /// Scales every sample at the start of GetAutomatedShortArray's per-sample loop. This
        /// applies whether or not the filter stage runs.
        /// </summary>
        public float GlobalAmp = 0.5f;
        /// <summary>
        /// Set in the constructor to four times the samples per loop for the song's BPM. MixDown
        /// produces bufferSize / 2 shorts, and both mix-downs scale their limiter step sizes by
        /// bufferSize / 8192.
        /// </summary>
        private readonly int bufferSize = 8192;
        private bool running = true;
        /// <summary>
        /// Gain applied to every channel sum during mix-down. It is lowered while the mix exceeds
        /// the short range and eased back toward 1 afterwards. It persists between buffers, so gain
        /// reduction carries into the next render.
        /// </summary>
        public float Limiter = 1;
        /// <summary>
        /// Index of the next song block that GetBuffer(bool) renders. It is taken modulo
        /// SongLength, so it can keep growing while the song loops.
        /// </summary>
        public int RenderPosition = 0;
        public BufferQueueSystem BufferQueue = new BufferQueueSystem();
        public ISelbevexAudioDriver AudioDriver;
        public bool RenderThreadRunning = false;
        /// <summary>
        /// Wall-clock time at which block 0 would have started. GetPeaks maps the time elapsed
        /// since then back to a block and a position inside it.
        /// </summary>
        public DateTime PlaybackStartedTime { get; set; }
        public DateTime PlaybackStartedTimeNoOffset { get; set; }
        /// <summary>
        /// Sample position per channel on the pro render path. It advances by the number of stereo
        /// frames in each submitted buffer and is reset to 0 when VirtualRender wraps past the song
        /// end.
        /// </summary>
        private int proRenderPos = 0;
        /// <summary>
        /// Samples per channel requested from VirtualRender for each pro submission, so each
        /// submitted buffer holds up to 512 interleaved shorts.
        /// </summary>
        private int proBufferSize = 256;
        /// <summary>
        /// GetAutomationValue uses this shared instance in place of a null block, so positions
        /// without a block still read an automation curve.
        /// </summary>
        SongData.BlockData dummyBlockData = new SongData.BlockData();

        private SongData MasterSong;
        NGPackStorage NGPackStorage;
        private SelbevexCoreGame game;
        private int loopSize;

        /// <summary>
        /// Renders the whole song block by block into a temporary file named fileName plus an
        /// underscore, tracking the largest absolute sample. It then copies that file to fileName
        /// with every sample scaled so the peak reaches 32767, and deletes the temporary file. For
        /// example, a peak of 8000 gives a gain of about 4.096.
        /// </summary>
        public void RenderSongToPCM(string fileName)
        {
            // Restarts from block 0 so the export covers the song from its beginning. This also
            // moves the playback position that the demand-driven render task reads.
            RenderPosition = 0;
            MasterSong.DoSongEnd();
            var max = 0;
            using (FileStream fileOut = new FileStream(fileName + "_", FileMode.Create))
            {
                using (var progress = new ProgressManager.ProgressInstance()
                {
                    Text = "Rendering Song",
                    MaxValue = MasterSong.SongLength
                })
                {
                    var tfBuffer = new byte[0];
                    for (int i = 0; i < MasterSong.SongLength; i++)
                    {
                        progress.CurrentValue = i;
                        // Passing false keeps exported buffers out of the waveform queue, while
                        // RenderPosition still advances one block per call.
                        var buffer = PopulateBuffer(false);
                        max = Math.Max(max, buffer.Max(Math.Abs));
                        // The byte buffer is reused and is reallocated only when a rendered
                        // buffer's length differs from the previous one.
                        if (tfBuffer.Length != buffer.Length * 2)
                        {
                            tfBuffer = new byte[buffer.Length * 2];
                        }
                        // Buffer.BlockCopy counts bytes, so the short array is copied as twice its
                        // element count, in host byte order.
                        Buffer.BlockCopy(buffer, 0, tfBuffer, 0, tfBuffer.Length);
                        fileOut.Write(tfBuffer, 0, tfBuffer.Length);
                    }
                }

                // 705600 zero bytes are appended as trailing silence after the last block.
                var endBit = new byte[705600];
                fileOut.Write(endBit, 0, endBit.Length);
            }
            // Normalisation gain, computed from the absolute peak found in the first pass.
            var pcmFloat = 32767.0f / max;
            var twoPcm = new byte[2];
            using (FileStream fileIn = new FileStream(fileName + "_", FileMode.Open))
            {
                using (FileStream fileOut = new FileStream(fileName, FileMode.Create))
                {
                    // Reads the temporary file two bytes at a time. Stopping at Length - 1 means
                    // an odd trailing byte is never read.
                    while (fileIn.Position < fileIn.Length - 1)
                    {
                        fileIn.Read(twoPcm, 0, 2);
                        short[] twoInt = new short[1];
                        Buffer.BlockCopy(twoPcm, 0, twoInt, 0, 2);
                        // Multiplies in float and casts back. Because the gain comes from the
                        // absolute peak, every scaled value falls between -32767 and 32767.
                        twoInt[0] = (short)(twoInt[0] * pcmFloat);
                        Buffer.BlockCopy(twoInt, 0, twoPcm, 0, 2);
                        fileOut.Write(twoPcm, 0, 2);
                    }
                }
            }

            File.Delete(fileName + "_");
        }


        /// <summary>
        /// Rescales interleaved 16-bit samples so the largest absolute value becomes 32767. It
        /// writes the result back into the same array and returns it. For example, a peak of 16000
        /// multiplies every sample by about 2.048.
        /// </summary>
        public byte[] NormalizePCM(byte[] audio)
        {
            short[] shortAudio = new short[audio.Length / 2];
            Buffer.BlockCopy(audio, 0, shortAudio, 0, audio.Length);
            var max = shortAudio.Max(Math.Abs);
            var multi = 32767.0f / max;
            for (int i = 0; i < shortAudio.Length; i++)
            {
                shortAudio[i] = (short)(shortAudio[i] * multi);
            }
            Buffer.BlockCopy(shortAudio, 0, audio, 0, audio.Length);
            return audio;
        }


        /// <summary>
        /// Get a pcm file from the current song
        /// </summary>
        /// <returns></returns>
        public byte[] RenderSongToPCMByteArray()
        {
            // Renders every block from position 0 into memory as raw interleaved 16-bit bytes,
            // without normalisation, followed by 705600 zero bytes of silence.
            RenderPosition = 0;
            MasterSong.DoSongEnd();
            using (var ms = new MemoryStream())
            {
                using (var progress = new ProgressManager.ProgressInstance()
                {
                    Text = "Rendering Song",
                    MaxValue = MasterSong.SongLength
                })
                {
                    for (int i = 0; i < MasterSong.SongLength; i++)
                    {
                        progress.CurrentValue = i;
                        var buffer = PopulateBuffer(false);
                        var tfBuffer = new byte[buffer.Length * 2];
                        Buffer.BlockCopy(buffer, 0, tfBuffer, 0, tfBuffer.Length);
                        ms.Write(tfBuffer, 0, tfBuffer.Length);
                    }
                }

                var endBit = new byte[705600];
                ms.Write(endBit, 0, endBit.Length);

                return ms.ToArray();
            }


        }
        /// <summary>
        /// Follows the same steps as RenderSongToPCMByteArray: one PopulateBuffer call per block
        /// from block 0, raw bytes written to memory, then the trailing silence.
        /// </summary>
        public byte[] RenderSongToPCM()
        {
            RenderPosition = 0;
            MasterSong.DoSongEnd();
            using (var ms = new MemoryStream()) 
            {
                using (var progress = new ProgressManager.ProgressInstance()
                {
                    Text = "Rendering Song",
                    MaxValue = MasterSong.SongLength
                })
                {
                    for (int i = 0; i < MasterSong.SongLength; i++)
                    {
                        progress.CurrentValue = i;
                        var buffer = PopulateBuffer(false);
                        var tfBuffer = new byte[buffer.Length * 2];
                        Buffer.BlockCopy(buffer, 0, tfBuffer, 0, tfBuffer.Length);
                        ms.Write(tfBuffer, 0, tfBuffer.Length);
                    }
                }

                var endBit = new byte[705600];
                ms.Write(endBit, 0, endBit.Length);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Streams a raw PCM file through the LAME encoder at 44100 Hz with two channels, in reads
        /// of up to 4096 bytes. Each read's actual byte count is passed on, so a short final read
        /// is encoded in full.
        /// </summary>
        public void ConvertPCMToMP3(string wav, string mp3)
        {
            using (FileStream fs = new FileStream(wav, FileMode.Open, FileAccess.Read))
            using (var encoder = new Mp3Lame.LameEncoder(mp3, 44100, 2))
            {
                byte[] array = new byte[4096];
                int n;
                while ((n = fs.Read(array, 0, array.Length)) > 0)
                {
                    encoder.Write(array, n);
                }
            }
        }

        /// <summary>
        /// Encodes interleaved 16-bit stereo bytes at 44100 Hz into Ogg Vorbis in memory and
        /// returns the MemoryStream. The header packets are written first. Then 1024-frame chunks
        /// are split into per-channel floats and fed to the Vorbis state, with any ready pages
        /// appended after each chunk, until the Ogg stream reports that it has finished.
        /// </summary>
        public Stream ConvertPCMToOGG(byte[] bytesIn)
        {
            using (var progress = new ProgressManager.ProgressInstance()
            {
                Text = "Converting to Ogg",
                MaxValue = 100
            })
            {

                int size = 1024;

                MemoryStream fs = new MemoryStream();
                // Variable bit rate, two channels, 44100 Hz, quality 0.1.
                OggVorbisEncoder.VorbisInfo info = OggVorbisEncoder.VorbisInfo.InitVariableBitRate(2, 44100, 0.1f);

                var random = new Random().Next();

                OggVorbisEncoder.OggStream oggStream = new OggVorbisEncoder.OggStream(random);
                OggVorbisEncoder.HeaderPacketBuilder builder = new OggVorbisEncoder.HeaderPacketBuilder();
                OggVorbisEncoder.Comments comments = new OggVorbisEncoder.Comments();
                comments.AddTag("ARTIST", "TEST");
                OggVorbisEncoder.OggPacket infoPacket = builder.BuildInfoPacket(info);
                OggVorbisEncoder.OggPacket commentsPacket = builder.BuildCommentsPacket(comments);
                OggVorbisEncoder.OggPacket booksPacket = builder.BuildBooksPacket(info);

                // The three header packets go in first, in info, comments, books order. They are
                // flushed to pages with the force flag set before any audio data is written.
                oggStream.PacketIn(infoPacket);
                oggStream.PacketIn(commentsPacket);
                oggStream.PacketIn(booksPacket);

                OggVorbisEncoder.OggPage page;
                while (oggStream.PageOut(out page, true))
                {
                    fs.Write(page.Header, 0, page.Header.Length);
                    fs.Write(page.Body, 0, page.Body.Length);
                }

                OggVorbisEncoder.ProcessingState state = OggVorbisEncoder.ProcessingState.Create(info);

                float[][] buffer = new float[][] { new float[size], new float[size] };

                // Holds one chunk of 1024 stereo frames at four bytes per frame.
                byte[] array = new byte[size * 4];

                int readSoFar = 0;

                int grab = size * 4;



                while (!oggStream.Finished)
                {

                    int n = 0;
                    // A chunk is taken only when it ends strictly before the end of bytesIn. The
                    // first time that test fails, n stays 0 and the encoder is told the stream has
                    // ended.
                    if (readSoFar + grab < bytesIn.Length)
                    {
                        
                        Buffer.BlockCopy(bytesIn, readSoFar, array, 0, grab);
                        readSoFar += grab;
                        n = grab;
                    }

                    if (n == 0)
                    {
                        state.WriteEndOfStream();
                    }
                    else
                    {
                        int samples = n / 4;
                        for (int i = 0; i < samples; i++)
                        {
                            // Each frame is laid out as left low byte, left high byte, right low
                            // byte, right high byte. For example, bytes 0x00 and 0x40 form 16384,
                            // which becomes 0.5.
                            buffer[0][i] = ((short)(array[i * 4 + 1] << 8 | (0xff & array[i * 4]))) / 32768.0f;
                            buffer[1][i] = ((short)(array[i * 4 + 3] << 8 | (0xff & array[i * 4 + 2]))) / 32768.0f;
                        }

                        state.WriteData(buffer, samples);
                    }

                    OggVorbisEncoder.OggPacket packet;
                    // Drains every packet the encoder has ready and every complete page, stopping
                    // early once the Ogg stream marks itself finished, which also ends the outer
                    // loop.
                    while (!oggStream.Finished && state.PacketOut(out packet))
                    {
                        oggStream.PacketIn(packet);
                        while (!oggStream.Finished && oggStream.PageOut(out page, false))
                        {
                            fs.Write(page.Header, 0, page.Header.Length);
                            fs.Write(page.Body, 0, page.Body.Length);
                        }
                    }
                }

                return fs;
            }
        }

        /// <summary>
        /// File-to-file version of the Ogg conversion. It reads raw PCM from wav, writes the Ogg
        /// pages to the path passed as mp3, and keeps reading until Read returns 0, then signals
        /// end of stream.
        /// </summary>
        public void ConvertPCMToOGG(string wav, string mp3)
        {
            using (var progress = new ProgressManager.ProgressInstance()
            {
                Text = "Converting to Ogg",
                MaxValue = 100
            })
            {

                int size = 1024;

                FileStream fs = new FileStream(wav, FileMode.Open, FileAccess.Read);
                FileStream fo = new FileStream(mp3, FileMode.Create, FileAccess.Write);
                OggVorbisEncoder.VorbisInfo info = OggVorbisEncoder.VorbisInfo.InitVariableBitRate(2, 44100, 0.1f);

                var random = new Random().Next();

                OggVorbisEncoder.OggStream oggStream = new OggVorbisEncoder.OggStream(random);
                OggVorbisEncoder.HeaderPacketBuilder builder = new OggVorbisEncoder.HeaderPacketBuilder();
                OggVorbisEncoder.Comments comments = new OggVorbisEncoder.Comments();
                comments.AddTag("ARTIST", "TEST");
                OggVorbisEncoder.OggPacket infoPacket = builder.BuildInfoPacket(info);
                OggVorbisEncoder.OggPacket commentsPacket = builder.BuildCommentsPacket(comments);
                OggVorbisEncoder.OggPacket booksPacket = builder.BuildBooksPacket(info);

                oggStream.PacketIn(infoPacket);
                oggStream.PacketIn(commentsPacket);
                oggStream.PacketIn(booksPacket);

                OggVorbisEncoder.OggPage page;
                while (oggStream.PageOut(out page, true))
                {
                    fo.Write(page.Header, 0, page.Header.Length);
                    fo.Write(page.Body, 0, page.Body.Length);
                }

                OggVorbisEncoder.ProcessingState state = OggVorbisEncoder.ProcessingState.Create(info);

                float[][] buffer = new float[][] { new float[size], new float[size] };

                byte[] array = new byte[size * 4];
                while (!oggStream.Finished)
                {

                    int n = fs.Read(array, 0, array.Length);

                    if (n == 0)
                    {
                        state.WriteEndOfStream();
                    }
                    else
                    {
                        // samples is n / 4, so only the whole four-byte frames in this read are
                        // converted.
                        int samples = n / 4;
                        for (int i = 0; i < samples; i++)
                        {
                            buffer[0][i] = ((short)(array[i * 4 + 1] << 8 | (0xff & array[i * 4]))) / 32768.0f;
                            buffer[1][i] = ((short)(array[i * 4 + 3] << 8 | (0xff & array[i * 4 + 2]))) / 32768.0f;
                        }

                        state.WriteData(buffer, samples);
                    }

                    OggVorbisEncoder.OggPacket packet;
                    while (!oggStream.Finished && state.PacketOut(out packet))
                    {
                        oggStream.PacketIn(packet);
                        while (!oggStream.Finished && oggStream.PageOut(out page, false))
                        {
                            fo.Write(page.Header, 0, page.Header.Length);
                            fo.Write(page.Body, 0, page.Body.Length);
                        }
                    }
                }

                fs.Close();
                fo.Close();
            }
        }


        /// <summary>
        /// Connects the engine to the game's song and pack storage and resets each channel's peak
        /// tables, filters and echo caches. Unless doNotPlay is set, it also initialises the driver
        /// at 44100 Hz stereo, pre-renders two buffers and starts playback. renderPosition is the
        /// block index to start from.
        /// </summary>
        public AudioCore(SelbevexCoreGame game, float renderPosition = 0f, bool doNotPlay = false)
        {
            this.game = game;
            MasterSong = game.MasterSong;
            NGPackStorage = game.NGPackStorage;

            AudioDriver = AudioManager.GetDriverInstance();

            foreach (var channel in MasterSong.Channels)
            {

                channel.Peaks = new Dictionary<string, short[]>();
                // Each channel gets fresh filter state at 44100 Hz. GetAutomatedShortArray later
                // retunes the frequency and Q from automation.
                channel.LowpassFilter = new LowpassFilter(44100, 11025);
                channel.HighpassFilter = new HighpassFilter(44100, 22050);

                // With the caches cleared, echo and reverb taps that reach before the first
                // rendered block read silence.
                channel.EchoCacheLeft = null;
                channel.EchoCacheRight = null;
            }

            bufferSize = 8192;
            // Replaces the 8192 default with four times the samples per loop for the BPM. MixDown
            // sizes its output from this value.
            bufferSize = MathHelpers.BpmToSamples(MasterSong.BPM) * 4;
            if (!doNotPlay)
            {
                try
                {
                    if(game.MasterSong.UsingProAutomation)
                    {
                        // The driver calls this back when it needs more audio. Each call starts a
                        // long-running task that renders and submits one buffer, on the pro or
                        // block path chosen here from UsingProAutomation.
                        AudioDriver.Initialize(44100, 2, () =>
                    {
                        Task.Factory.StartNew(FillBufferDueToDemandPro, TaskCreationOptions.LongRunning);
                    });
                    } else
                    {
                    AudioDriver.Initialize(44100, 2, () =>
                    {
                        Task.Factory.StartNew(FillBufferDueToDemand, TaskCreationOptions.LongRunning);
                    });
                    }
                }
                catch (Exception ex)
                {
                    // If initialisation throws, the user is alerted with the configured driver
                    // name, and the constructor carries on to pre-render and Play.
                    game.EZSetAlert("Failed to init " + game.Settings.AudioDriver, "Maybe try an alternative driver",
                        AlertTypes.cross);
                }

                
                
                var timeOffset = TimeSpan.Zero;
                if (renderPosition > 0)
                {
                    RenderPosition = (int)renderPosition;
                    // Back-dates the start time by the length of the skipped blocks, at four beats
                    // per block. For example, block 8 at 120 BPM gives 4 * 8 / 120 = 0.267
                    // minutes, which is 16 seconds, so GetPeaks sees block 8 straight away.
                    timeOffset = TimeSpan.FromMinutes(4 * (renderPosition / game.MasterSong.BPM));
                }

                if(game.MasterSong.UsingProAutomation)
                {
                        // Two buffers are queued before Play, so the driver has audio ready before
                        // it first asks for more.
                        FillBufferDueToDemandPro();
                        FillBufferDueToDemandPro();

                    } else
                    {
                    // PopulateBuffer(true) also adds each buffer to BufferQueue for waveform
                    // drawing and advances RenderPosition by one block.
                    AudioDriver.SubmitBuffer(PopulateBuffer(true));
                    AudioDriver.SubmitBuffer(PopulateBuffer(true));
                }

                AudioDriver.Play();
                PlaybackStartedTime = DateTime.Now - timeOffset;
                PlaybackStartedTimeNoOffset = DateTime.Now;
            }
        }

        /// <summary>
        /// Marks the engine as stopped and stops the driver if one was obtained.
        /// </summary>
        public void Stop()
        {
            running = false;
            AudioDriver?.Stop();
        }

        /// <summary>
        /// Runs on the task started by the driver callback. It renders and submits the next block.
        /// It stops instead when RenderPosition has reached SongLength and looping is off, or when
        /// an empty buffer comes back. With LoopSong set, GetBuffer wraps RenderPosition, so
        /// rendering continues.
        /// </summary>
        private void FillBufferDueToDemand()
        {
            Debug.WriteLine("Filling buffer due to demand!");
            if(RenderPosition < game.MasterSong.SongLength || game.Settings.LoopSong)
            {
                var buffer = PopulateBuffer(true);
                if (buffer.Length != 0)
                {
                    AudioDriver.SubmitBuffer(buffer);
                }
                else
                {
                    running = false;
                    RenderThreadRunning = false;
                    Debug.WriteLine("aborting, length was 0");
                }
            } else
            {
                running = false;
                RenderThreadRunning = false;
                Debug.WriteLine("aborting, length was 0");
            }

        }

        /// <summary>
        /// Pro-path counterpart. It renders proBufferSize frames per channel from proRenderPos,
        /// submits them, and advances proRenderPos by the stereo frame count, so 512 shorts move it
        /// by 256 samples. The continue test is the same RenderPosition check used by the block
        /// path.
        /// </summary>
        private void FillBufferDueToDemandPro()
        {
            Debug.WriteLine("Filling buffer due to demand!");
            if (RenderPosition < game.MasterSong.SongLength || game.Settings.LoopSong)
            {
                var buffer = VirtualRender(SelbevexCoreGame.GameShortCut.MasterSong, proRenderPos, proBufferSize, NGLoopModel.ChannelRequired.Stereo);

                if (buffer.Length != 0)
                {
                    AudioDriver.SubmitBuffer(buffer);
                    proRenderPos += buffer.Length / 2;
                }
                else
                {
                    running = false;
                    RenderThreadRunning = false;
                    Debug.WriteLine("aborting, length was 0");
                }
            }
            else
            {
                running = false;
                RenderThreadRunning = false;
                Debug.WriteLine("aborting, length was 0");
            }

        }

        /// <summary>
        /// Looks up the block at xPosition for channelNumber and forwards to the main GetLoop. The
        /// master channel has no block. The main overload takes xPosition before channel.
        /// </summary>
        public short[] GetLoop(SongData song, SongData.Channel channel, int xPosition, SongData.Channel channelNumber, NGLoopModel.ChannelRequired channelRequired, bool cacheExempt = false)
        {
            SongData.BlockData curBlock = null;

            if (!channel.IsMaster)
            {
                curBlock = song.SafeGetBlock(xPosition, channelNumber);
            }

            return this.GetLoop(song, xPosition, channel, curBlock, channelRequired, cacheExempt);

        }

        /// <summary>
        /// Renders required frames at the given sample position for every non-master channel, left
        /// and right separately. It interleaves them through NewMixDown, using each channel's Mixer
        /// as its volume. With no non-master channels, NewMixDown returns null and required * 2
        /// zeroed shorts are returned instead.
        /// </summary>
        public short[] VirtualRender(SongData song, int position, int required, NGLoopModel.ChannelRequired channelRequired)
        {

            var renders = song.Channels.Where(t => !t.IsMaster).Select(t => 
                new StereoBuffer
            {
                Volume = t.Mixer,
                Left = this.VirtualRender(song, t, position, required, NGLoopModel.ChannelRequired.Left),
                Right = this.VirtualRender(song, t, position, required, NGLoopModel.ChannelRequired.Right)
            }).ToList();

            var sample = NewMixDown(renders) ?? new short[required * 2];

            return sample;
        }


        /// <summary>
        /// Returns up to required samples of one side of a channel, starting at the given sample
        /// position. The current block's slice is cached on the channel per side, with trigger
        /// effects applied, and is rebuilt only when the block index changes. The window is then
        /// run through the channel's effectors, with parameters taken from the lanes at
        /// proRenderPos.
        /// </summary>
        public short[] VirtualRender(SongData song, SongData.Channel channel, int position, int required, NGLoopModel.ChannelRequired channelRequired)
        {

            var loopSize = MathHelpers.BpmToSamples(song.BPM);

            // Past the end of the song, which is loopSize times SongLength samples, rendering
            // restarts at 0. proRenderPos is reset too, so the next pro submission continues from
            // the start.
            if(position > loopSize * song.SongLength)
            {
                position = 0;
                proRenderPos = 0;
            }

            // Block index of the position. With a loopSize of 22050, position 50000 gives block 2
            // and, below, an offset of 5900 within that block.
            var block = (int)Math.Floor((decimal)position / loopSize);



            // The renderer objects live on the channel, one per side, and are created on first
            // use. Any side other than Left is stored as the right renderer.
            var virtualized = channel.GetVirtualizedRenderer(channelRequired);

            if(virtualized == null)
            {
                virtualized = new SongData.VirtualizedRenderer();
                if (channelRequired == NGLoopModel.ChannelRequired.Left)
                {
                    channel.VirtualizedRendererLeft = virtualized;
                } else
                {
                    channel.VirtualizedRendererRight = virtualized;
                }
            }

            // Rebuilds the cache when the block changes. An empty block caches loopSize silent
            // samples. Otherwise the pack slice for this side is fetched, a missing slice becomes
            // silence, and trigger effects are applied once per block rather than once per window.
            if (virtualized.CachedSample == null || virtualized.CurrentBlock != block)
            {
                var curBlock = song.SafeGetBlock(block, channel);

                if (curBlock == null)
                {
                    virtualized.CurrentBlock = block;
                    virtualized.CachedSample = new short[loopSize];

                }
                else
                {
                    using (new BenchMark("GetCachedSliceAsShortArray and apply triggerFX", "VirtualRender"))
                    {
                        var toUse = NGPackStorageEngine.GetCachedSliceAsShortArray(song, NGPackStorage.GetLoop(MasterSong, channel, curBlock.Pack, curBlock.Loop.Value), curBlock.Slice, channelRequired);
                        if (toUse == null)
                        {
                            toUse = new short[loopSize];
                        }
                        virtualized.CachedSample = ApplyTriggerFx(curBlock, toUse);
                        virtualized.CurrentBlock = block;
                    }
                }
            }

            var newPos = position % loopSize;

            var renderSection = required;


            // The window never crosses the end of the cached block. With a cached block of 22050
            // samples, an offset of 22000 and required 256 give only 50 samples, and the next call
            // starts in the next block.
            if (newPos + required > virtualized.CachedSample.Length)
            {
                renderSection = virtualized.CachedSample.Length - newPos;
            }

            var thisLoop = new short[renderSection];

            // Offsets and counts are in bytes, hence the factors of 2 for shorts.
            Buffer.BlockCopy(channel.GetVirtualizedRenderer(channelRequired).CachedSample, newPos * 2, thisLoop, 0, renderSection * 2);

            using (new BenchMark("Setting Pro Lanes", "VirtualRender"))
            {
                // Effector parameters are set from the lanes at proRenderPos, the shared pro
                // position, rather than from the position argument.
                SetProLanes(song, channel, proRenderPos);
            }

            using (new BenchMark("Processing Pro Lanes", "VirtualRender"))
            {
                DoProLanes(channel, ref thisLoop, channelRequired);
            }


            return thisLoop;
        }

        /// <summary>
        /// Renders one side of one channel for block xPosition into an array one loop long. The
        /// source is the full sub-mix from GetBuffer for the master channel, or the block's pack
        /// slice for other channels (silence when the block is empty). The result then goes through
        /// GetAutomatedShortArray, is scaled by the channel mixer and StaticVolumeBoost, and has
        /// its peak table stored. A muted channel returns zeros twice the loop length.
        /// </summary>
        public short[] GetLoop(SongData song, int xPosition, SongData.Channel channel, SongData.BlockData curBlock, NGLoopModel.ChannelRequired channelRequired, bool cacheExempt = false)
        {

            var thisLoop = new short[MathHelpers.BpmToSamples(song.BPM)];

            if (!channel.IsMuted)
            {
                short[] sample;
                if (channel.IsMaster)
                {
                    sample = GetBuffer(xPosition, channelRequired);
                }
                else
                {
                    sample = curBlock == null ? new short[thisLoop.Length] : NGPackStorageEngine.GetCachedSliceAsShortArray(song, NGPackStorage.GetLoop(MasterSong, channel, curBlock.Pack, curBlock.Loop.Value), curBlock.Slice, channelRequired);
                }

                var inputBlock = GetAutomatedShortArray(song, xPosition, channel, false, channelRequired, sample,
                    xPosition);
                // A result of one sample or fewer is ignored and the loop stays silent. Longer
                // results are truncated to the loop length.
                if (inputBlock != null && inputBlock.Length > 1)
                {
                    var numSamples = inputBlock.Length;
                    // MixDown later also multiplies by StereoBuffer.Volume, which GetBuffer sets
                    // from this same Mixer value.
                    var masterVol = channel.Mixer;
                    masterVol *= game.StaticVolumeBoost;


                    for (var i = 0; i < numSamples; i++)
                    {
                        var thisSample = (short)(inputBlock[i] * masterVol);
                        if (i < thisLoop.Length)
                        {
                            thisLoop[i] = thisSample;
                        }
                    }
                }
                try
                {


                    // Peak tables are keyed by block index and side, for example "3_Left", and are
                    // computed only once per key. GetPeaks and the sidechain pass read them back.
                    var key = xPosition + "_" + channelRequired.ToString();
                    if (!channel.Peaks.ContainsKey(key))
                    {
                        // Splits the loop into peaksPerLoop windows with an even sample count. For
                        // example, 88200 samples give 21, rounded down to 20. Each entry is the
                        // largest absolute value in its window.
                        var size = thisLoop.Length / peaksPerLoop;
                        size -= size % 2;

                        var packetIn = new short[size];
                        var peaks = new short[peaksPerLoop];
                        for (int i = 0; i < peaksPerLoop; i++)
                        {
                            var offSet = i * size;
                            Buffer.BlockCopy(thisLoop, offSet * 2, packetIn, 0, size * 2);
                            var peak = packetIn.Max();
                            if (Math.Abs(packetIn.Min()) > peak)
                            {
                                peak = Math.Abs(packetIn.Min());
                            }
                            peaks[i] = Math.Abs(peak);
                        }

                        if (!channel.Peaks.ContainsKey(key))
                        {
                            channel.Peaks.Add(key, peaks);
                        }

                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("tried to add cache that already exists: " + ex.Message);

                }

                return thisLoop;
            }

            return new short[MathHelpers.BpmToSamples(MasterSong.BPM) * 2];
        }

        /// <summary>
        /// Overload that looks up the block at x and passes it to the main GetAutomatedShortArray.
        /// </summary>
        public short[] GetAutomatedShortArray(SongData MasterSong, int x, SongData.Channel channel, bool echo, NGLoopModel.ChannelRequired channelRequired, short[] sample,
            float blockPosition)
        {
            return GetAutomatedShortArray(MasterSong, MasterSong.SafeGetBlock(x, channel), channel, channelRequired, sample, blockPosition);
        }

        /// <summary>
        /// Runs the block's trigger effects over the sample. For each of the four slice models, its
        /// TriggerFx list is folded in order, and each RunFX call receives the slice index, the
        /// current result and a copy of the untouched input. A null block or sample returns the
        /// input unchanged. Aggregate runs immediately, so the lambda's captured i is the current
        /// slice index.
        /// </summary>
        public short[] ApplyTriggerFx(SongData.BlockData curBlock, short[] sample)
        {
            if (curBlock != null)
            {
                if (sample != null)
                {
                    var org = new short[sample.Length];
                    Buffer.BlockCopy(sample, 0, org, 0, sample.Length * 2);

                    for (int i = 0; i < 4; i++)
                    {
                        sample = curBlock.SliceModel[i].TriggerFx.Aggregate(sample, (current, data) => game.TriggerFXManager.RunFX(data.Id, data.Param, i, current, org));
                    }
                }
            }

            return sample;
        }

        /// <summary>
        /// Runs only when the song uses pro automation. It scales the block to 80% and passes every
        /// sample through each effector in channel order, refreshing parameters from the automation
        /// lanes roughly 196 times per block. Otherwise the sample is returned unchanged. A null
        /// input becomes a silent loop in either case.
        /// </summary>
        public short[] ApplyProLanes(short[] sample, SongData.Channel channel, float blockPosition, NGLoopModel.ChannelRequired channelRequired)
        {


            int loopSize = MathHelpers.BpmToSamples(MasterSong.BPM);

            if(sample == null)
            {
                sample = new short[loopSize];
            }


            int currentLen = sample.Length;

            if(MasterSong.UsingProAutomation)
            {
                for (int i = 0; i < currentLen; i++)
                {
                    sample[i] = (short)((float)sample[i]*0.8f);
                }

                foreach (SongData.SerializableEffectorShim effect in channel.Effectors)
                {
                using (new BenchMark("Applying effector: " + effect.EffectorName, "ApplyProLanes"))
                    {
                        var theParams = effect.Effector.GetParams();

                        var compTrack = 0;



                        for (int i = 0; i < currentLen; i++)
                        {
                            // Parameters refresh when compTrack is 0, and compTrack resets once it
                            // exceeds currentLen / 196. With 22050 samples that threshold is
                            // 112.5, so refreshes happen at samples 0, 113, 226 and so on.
                            if (compTrack > (currentLen / 196f)) 
                            {
                                compTrack = 0;
                            }

                            if (compTrack == 0)
                            {
                                // pos is in lane units, four per block: blockPosition * 4 plus the
                                // fraction through this block times 4. Block 2 at its halfway
                                // point gives 10.
                                float prc = (float)i / currentLen * 4;

                                var pos = blockPosition * 4 + prc;

                                for (int j = 0; j < theParams.Length; j++)
                                {
                                    // Each effector parameter j needs a lane with the same
                                    // effector name and index. A hidden lane supplies its fixed
                                    // OverrideValue instead of reading the curve.
                                    var lane = channel.AutomationLanes.First(x => x.Effector == effect.EffectorName && x.EffectorParam ==
j);

                                    var value = 0f;

                                    if (!lane.IsVisible)
                                    {
                                        value = lane.OverrideValue;
                                    }
                                    else
                                    {
                                        using (new BenchMark("Get Value", "ApplyProLanes"))
                                        {
                                            value = lane.ValueAtSegment(pos);
                                        }
                                    }

                                    using (new BenchMark("SetParam", "ApplyProLanes"))
                                    {
                                        effect.Effector.SetParam(j, value);
                                    }
                                }
                            }

                            compTrack++;

                            using (new BenchMark("Processing", "ApplyProLanes"))
                            {
                                sample[i] = effect.Effector.Process(sample[i], channelRequired);
                            }
                        }
                    }
                }
            }
            
            return sample;
        }

        /// <summary>
        /// Sets every effector parameter of the channel from its lane at a single point, with
        /// renderPosition measured in quarter blocks. A loopSize of 22050 and a renderPosition of
        /// 33075 give 6.0. VirtualRender calls this once per window, so parameters stay fixed
        /// across that window.
        /// </summary>
        public void SetProLanes(SongData song, SongData.Channel channel, int renderPosition)
        {
            int loopSize = MathHelpers.BpmToSamples(song.BPM);

            int currentBlock = (int)Math.Floor((decimal)renderPosition / loopSize);

            float blockPosition = renderPosition / (float)(loopSize / 4f);

            foreach (SongData.SerializableEffectorShim effect in channel.Effectors)
            {
                var theParams = effect.Effector.GetParams();

                for (int j = 0; j < theParams.Length; j++)
                {
                    var lane = channel.AutomationLanes.First(x =>
                        x.Effector == effect.EffectorName && x.EffectorParam == j);

                    var value = 0f;

                    if (!lane.IsVisible)
                    {
                        value = lane.OverrideValue;
                    }
                    else
                    {
                        using (new BenchMark("Get Value", "SetProLanes"))
                        {
                            value = lane.ValueAtSegment(blockPosition);
                        }
                    }

                    using (new BenchMark("SetParam", "SetProLanes"))
                    {
                        effect.Effector.SetParam(j, value);
                    }
                }
            }
        }

        /// <summary>
        /// Runs every sample of the window through each effector, in the channel's effector order,
        /// in place. The parameters are whatever SetProLanes last set.
        /// </summary>
        public void DoProLanes(SongData.Channel channel, ref short[] sample, NGLoopModel.ChannelRequired channelRequired)
        {
            

            foreach (var effect in channel.Effectors)
            {


                using (new BenchMark("Applying effector: " + effect.EffectorName, "DoProLanes"))
                {
                    for (int i = 0; i < sample.Length; i++)
                    {
                        sample[i] = effect.Effector.Process(sample[i], channelRequired);
                    }
                }
            }
        }

        /// <summary>
        /// Core per-block processing for one side of a channel. Trigger effects and pro lanes run
        /// first, then each sample gets the gain curve, the two filter slots and the echo.
        /// Automation is read at 512 points per block and interpolated between neighbouring points.
        /// The processed block is stored on the channel as this side's echo cache, which the next
        /// block reads for echo and reverb taps that reach back before its start.
        /// </summary>
        public short[] GetAutomatedShortArray(SongData MasterSong, SongData.BlockData curBlock, SongData.Channel channel, NGLoopModel.ChannelRequired channelRequired,
            short[] sample, 
            float blockPosition
            )
        {

            var echoes = ReverbLibrary.Get(channel.ReverbType);
            int loopSize = MathHelpers.BpmToSamples(MasterSong.BPM);
            int sixteenth = loopSize / 16;
            int segment = sixteenth * 6;


            int echoTicks = 0;
            // Echo delay in samples, a sixteenth of the block per tick, taken from the left or
            // right tick setting. A 22050-sample block with 3 ticks gives 4134 samples.
            echoTicks = (int)((loopSize / 16f) * channel.LeftEchoTicks);
            if (channelRequired == NGLoopModel.ChannelRequired.Right)
            {
                echoTicks = (int)((loopSize / 16f) * channel.RightEchoTicks);
            }

            // In the filter loops below, the red slot's filter type is driven by the amount from
            // automation type 1, and the blue slot's by the amount from type 2.
            var filterOneType = channel.RedFilter;
            var filterTwoType = channel.BlueFilter;

            sample = ApplyTriggerFx(curBlock, sample);

            sample = ApplyProLanes(sample, channel, blockPosition, channelRequired);

            int currentLen = sample.Length;

            int cachedIndex = -1;
            float filterOneAmt = 0;
            float filterTwoAmt = 0;
            float filterOneValue = float.MinValue;
            float echo2Amt = float.MinValue;
            float filterOneAmt2 = float.MinValue;
            float filterTwoAmt2 = float.MinValue;

            float filterOneValue2 = float.MinValue;
            float echo2Amt2 = float.MinValue;
            float filterOneAmt2Target = float.MinValue;
            float filterTwoAmt2Target = float.MinValue;

            float? currentEcho2Amt = null;
            float? currentEcho1Amt = null;
            for (int i = 0; i < currentLen; i++)
            {
                int j = i;
                var origVal = sample[i];
                // Default output when the filter stage is skipped: the sample times GlobalAmp,
                // without the gain curve.
                var val = (short)(sample[j] * GlobalAmp);

                float checkPoint = (float)i / currentLen;
                // The automation point for this sample and the fraction of the way to the next
                // point. With 1024 samples, i = 3 gives index 1 and modFactor 0.5.
                int index = (int)Math.Floor(512f * checkPoint);

                float remainder = 512f * ((float)i / currentLen);
                float modFactor = remainder - index;

                var echo1 = 0f;
                var echo2 = 0f;

                // Curve values are read only when the index changes, so at most 512 times per
                // block. Each read takes this point and the next one, with the next capped at 511.
                if (index != cachedIndex)
                {
                    cachedIndex = index;

                    // Type 0 gives the gain applied later as echo1, and type 3 gives the echo
                    // amount. Types 1 and 2 give the filter amounts, inverted as 1 minus the
                    // curve.
                    filterOneValue = MathHelpers.Logmanize(GetAutomationValue(curBlock, index, 0));
                    echo2Amt = GetAutomationValue(curBlock, index, 3);

                    filterOneAmt2 = 1 - MathHelpers.Logmanize(GetAutomationValue(curBlock, index, 2));
                    filterTwoAmt2 = 1 - MathHelpers.Logmanize(GetAutomationValue(curBlock, index, 1));

                    var nextIndex = index + 1;
                    if (nextIndex > 511)
                    {
                        nextIndex = 511;
                    }

                    filterOneValue2 = MathHelpers.Logmanize(GetAutomationValue(curBlock, nextIndex, 0));
                    echo2Amt2 = GetAutomationValue(curBlock, nextIndex, 3);

                    filterOneAmt2Target = 1 - MathHelpers.Logmanize(GetAutomationValue(curBlock, nextIndex, 2));
                    filterTwoAmt2Target = 1 - MathHelpers.Logmanize(GetAutomationValue(curBlock, nextIndex, 1));

                    if (!currentEcho1Amt.HasValue)
                    {
                        currentEcho1Amt = filterOneAmt2Target;
                        currentEcho2Amt = filterTwoAmt2Target;
                    }

                    // At the first point the smoothed filter amounts are set straight to the
                    // curve, so each block's filters start at the automated value rather than
                    // easing up from 0.
                    if (index == 0)
                    {
                        echo1 = filterOneValue;
                        echo2 = echo2Amt;

                        filterOneAmt = filterOneAmt2;
                        filterTwoAmt = filterTwoAmt2;
                    }
                }

                var overLap = 0.0025f;


                // The gain and echo amount follow the interpolated curve directly. The filter
                // amounts move only 0.25% of the way toward their interpolated target per sample,
                // which smooths sudden jumps; a step from 0 to 1 reaches about 0.92 after 1000
                // samples.
                echo1 = MathHelper.Lerp(filterOneValue, filterOneValue2, modFactor);
                filterTwoAmt = MathHelper.Lerp(filterTwoAmt, MathHelper.Lerp(filterTwoAmt2, filterTwoAmt2Target, modFactor), overLap);
                filterOneAmt = MathHelper.Lerp(filterOneAmt, MathHelper.Lerp(filterOneAmt2, filterOneAmt2Target, modFactor), overLap);
                echo2 = MathHelper.Lerp(echo2Amt, echo2Amt2, modFactor);

                float lowPassGain = 1f;
                float highPassGain = 1f;

                bool doFilters = false;

                // The gain, filters and reverb slot are skipped only for a non-master channel with
                // no loop at this position, while the echo and both filter amounts are zero and
                // the index is past the first point. The master channel always runs them.
                if (
                    !((curBlock == null || curBlock.Loop == null) &&
                (echo2 <= 0 && filterTwoAmt <= 0 && filterOneAmt <= 0 && index != 0 && index <= 511)) || channel.IsMaster)
                {
                    doFilters = true;
                }

                if (doFilters)
                {
                    // The first pass only prepares state. It retunes the lowpass and highpass
                    // filters, and for rate crush it picks which earlier sample j is read.
                    for (int filterLoop = 0; filterLoop < 2; filterLoop++)
                    {
                        var localFilter = filterOneType;
                        var localFilterAmt = filterTwoAmt;

                        if (filterLoop == 1)
                        {
                            localFilter = filterTwoType;
                            localFilterAmt = filterOneAmt;
                        }

                        switch (localFilter)
                        {
                            case FilterDo.LowPass:
                                var lowP = localFilterAmt;
                                // The cutoff falls with the fifth power of the amount: 0.5 gives 1
                                // - 0.03125 = 0.96875, about 10680 Hz after scaling by 11025.
                                // Below 0.025 the gain drops as cutOff * 40, so the signal fades
                                // out; amount 1 gives cutOff 0 and gain 0. The cutoff is then
                                // clamped to 0.001..0.99.
                                double cutOff = 1 - lowP * lowP * lowP * lowP * lowP;
                                if (cutOff < 0.025f)
                                {
                                    lowPassGain = (float)(cutOff * 40d);

                                }
                                if (cutOff < 0.001f)
                                    cutOff = 0.001f;
                                if (cutOff > 0.99f)
                                    cutOff = 0.99f;
                                var ccutOff = 11025d * cutOff;
                                // Retunes only when the change exceeds 5 Hz, setting Q to 2 at the
                                // same time.
                                if (Math.Abs(channel.LowpassFilter.Frequency - ccutOff) > 5)
                                {
                                    if (channel.LowpassFilter.Q != 2d)
                                    {
                                        channel.LowpassFilter.Q = 2d;
                                    }
                                    channel.LowpassFilter.Frequency = ccutOff;
                                }
                                break;
                            case FilterDo.HighPass:
                                // The highpass amount is cubed. 0.5 gives 0.125, which is 2756.25
                                // after scaling by 22050, and the filter is then set to 0.75 plus
                                // a quarter of that, about 689.8 Hz. The gain fades as (1 - cube)
                                // * 40 once the cube exceeds 0.975.
                                var hcutOff = localFilterAmt * localFilterAmt * localFilterAmt;
                                var antiCut = 1 - hcutOff;
                                if (antiCut < 0.025f)
                                {
                                    highPassGain = antiCut * 40f;

                                }
                                if (hcutOff < 0.001f) hcutOff = 0.001f;
                                if (hcutOff > 0.99f) hcutOff = 0.99f;

                                var ohcutOff = 22050 * hcutOff;
                                if (Math.Abs(channel.LowpassFilter.Frequency - ohcutOff) > 5)
                                {
                                    if (channel.HighpassFilter.Q != 2d)
                                    {
                                        channel.HighpassFilter.Q = 2d;
                                    }
                                    channel.HighpassFilter.Frequency = .75f + (ohcutOff / 4);
                                }
                                break;
                            case FilterDo.RateCrush:
                                // Sample-and-hold: j is rounded down to a multiple of crush.
                                // Amount 0.5 gives 16, so sample 37 reads sample 32. Amounts under
                                // 1/32 give 0 and leave j unchanged.
                                var crush = (int)(32 * localFilterAmt);
                                if (crush > 0)
                                {
                                    j = (i / crush);
                                    j *= crush;
                                }
                                break;
                        }
                    }

                    // Re-reads from j so that rate crush takes effect, then applies the gain
                    // curve.
                    val = (short)(sample[j] * GlobalAmp);

                    val = (short)(val * echo1);

                    for (int filterLoop = 0; filterLoop < 2; filterLoop++)
                    {
                        var localFilter = filterOneType;
                        var localFilterAmt = filterTwoAmt;

                        if (filterLoop == 1)
                        {
                            localFilter = filterTwoType;
                            localFilterAmt = filterOneAmt;
                        }

                        // The second pass applies each slot's effect only when its amount is above
                        // zero.
                        if (localFilterAmt > 0)
                        {
                            switch (localFilter)
                            {
                                case FilterDo.LowPass:
                                    // The gain is applied both before and after the filter, so a
                                    // fading gain g scales the output by g squared.
                                    val = (short)(channel.LowpassFilter.Process(val * lowPassGain) *
                                                  lowPassGain);
                                    break;
                                case FilterDo.HighPass:
                                    val = (short)(channel.HighpassFilter.Process(val * highPassGain) *
                                                  highPassGain);
                                    break;
                                case FilterDo.BitCrush:
                                    // Quantises to steps of amt * 128. Amount 0.5 gives 16 * 128 =
                                    // 2048, so 5000 becomes 2 * 2048 = 4096. The step is never
                                    // smaller than 128.
                                    var amt = (int)(32 * localFilterAmt);
                                    if (amt == 0) amt++;

                                    val = (short)(val / (amt * 128));
                                    val = (short)(val * (amt * 128));
                                    break;
                                case FilterDo.Clipper:

                                    // Clips to (1 - amount) of full scale, then divides back up.
                                    // With amount 0.5, a value of 20000 is clipped to 16383 and
                                    // output as 32766.
                                    short upper = (short)(32767 * (1 - localFilterAmt));
                                    short lower = (short)(-32768 * (1 - localFilterAmt));
                                    if (val > upper)
                                    {
                                        val = upper;
                                    }
                                    if (val < lower)
                                    {
                                        val = lower;
                                    }
                                    val = (short)(val / (1f - localFilterAmt));

                                    break;
                                // Sums one tap per entry of the channel's reverb preset. Each tap
                                // is delayed by its Milliseconds value times 44.1 times 0.125
                                // samples (80 gives 441) and weighted by its damp times 0.5. The
                                // sum is scaled by the slot amount and added.
                                case FilterDo.Reverb:
                                    float o = 0;
                                    float dampOne = 0.5f;

                                    foreach (var echo in echoes)
                                    {
                                        ReverbLibrary.ReverbData useChannel = channelRequired == NGLoopModel.ChannelRequired.Left
                                            ? echo.Left
                                            : echo.Right;

                                        short echoVal = 0;
                                        var echoTicks2 = useChannel.Milliseconds;
                                        var checkBlocks = (int)(echoTicks2 * 44.1f * 0.125f);

                                        var checkBlock = i - checkBlocks;
                                        // Taps that reach before this block read the previous
                                        // block's output from this side's echo cache, offset by
                                        // loopSize. With no cache, the tap is silent.
                                        if (checkBlock < 0)
                                        {
                                            if (channelRequired == NGLoopModel.ChannelRequired.Left)
                                            {
                                                if (channel.EchoCacheLeft != null)
                                                {
                                                    checkBlock += loopSize;
                                                    echoVal = channel.EchoCacheLeft[checkBlock];
                                                }
                                            }

                                            if (channelRequired == NGLoopModel.ChannelRequired.Right)
                                            {
                                                if (channel.EchoCacheRight != null)
                                                {
                                                    checkBlock += loopSize;
                                                    echoVal = channel.EchoCacheRight[checkBlock];
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // sample is overwritten in place as the loop advances,
                                            // so indices before i already hold processed output
                                            // and the taps feed back.
                                            echoVal = sample[checkBlock];
                                        }

                                        o += echoVal * (useChannel.Damp * dampOne);
                                    }

                                    val += (short)(o * localFilterAmt);
                                    break;
                            }
                        }
                    }
                }

                // Echo slot: adds the signal from echoTicks samples back, scaled by the echo curve
                // times 0.8. It wraps into the previous block's cache the same way the reverb taps
                // do, and it runs whether or not the filter stage ran.
                if (echo2 > 0)
                {
                    short echoVal = 0;
                    var checkBlock = i - echoTicks;
                    if (checkBlock < 0)
                    {
                        if (channelRequired == NGLoopModel.ChannelRequired.Left)
                        {
                            if (channel.EchoCacheLeft != null)
                            {
                                checkBlock += loopSize;
                                echoVal = channel.EchoCacheLeft[checkBlock];
                            }
                        }

                        if (channelRequired == NGLoopModel.ChannelRequired.Right)
                        {
                            if (channel.EchoCacheRight != null)
                            {
                                checkBlock += loopSize;
                                echoVal = channel.EchoCacheRight[checkBlock];
                            }
                        }
                    }
                    else
                    {
                        echoVal = sample[checkBlock];
                    }
                    val += (short)(echoVal * echo2 * 0.8f);
                }

                sample[i] = val;

            }

            // Stores this block's output per side for the next block's early taps. ToArray makes a
            // copy, so later in-place changes to sample do not alter the cache.
            if (channelRequired == NGLoopModel.ChannelRequired.Left)
            {
                channel.EchoCacheLeft = sample.ToArray();
            }

            if (channelRequired == NGLoopModel.ChannelRequired.Right)
            {
                channel.EchoCacheRight = sample.ToArray();
            }

            return sample;
        }


        /// <summary>
        /// Reads automation curve automationType of a block at one of 512 points. pos is clamped to
        /// 0..511, a null block falls back to dummyBlockData, and the point data is recalculated
        /// from MasterSong only when marked invalid. The value is clamped to 0..1, and type 0 is
        /// then multiplied by StaticVolumeBoost, so it can exceed 1.
        /// </summary>
        public float GetAutomationValue(SongData.BlockData block, int pos, int automationType)
        {
            if (pos < 0)
            {
                pos = 0;
            }

            if (pos > 511)
            {
                pos = 511;
            }


            if (block == null)
            {
                block = dummyBlockData;
            }



            if (!block.AutomationSystem[automationType].VertexValid)
            {
                block.AutomationSystem[automationType].AutomationPointData = MasterSong.CalculateVertex(block, automationType);
                block.AutomationSystem[automationType].VertexValid = true;
            }

            var value = block.AutomationSystem[automationType].AutomationPointData[pos].Y;

            var otReturn = value;
            if (otReturn < 0)
            {
                otReturn = 0;
            }

            if (otReturn > 1)
            {
                otReturn = 1;
            }

            if(automationType == 0)
            {
                otReturn *= game.StaticVolumeBoost;
            }

            return otReturn;
        }


        /// <summary>
        /// Sets a channel's meter levels from its stored peak tables for the block being heard now.
        /// Elapsed minutes times BPM gives beats, and dividing by 4 gives blocks. For example, 3 s
        /// at 120 BPM is 1.5: block 1, halfway through, which is entry 2048 of the table. If either
        /// side lacks a table for that block, both meters are zeroed.
        /// </summary>
        public void GetPeaks(SongData.Channel channel)
        {

            var timeDiff = DateTime.Now - this.PlaybackStartedTime;

            var minutes = timeDiff.TotalMinutes * game.MasterSong.BPM;

            var toPlay = minutes / 4;

            var objective = toPlay;

            var curBlock = (int)Math.Floor(objective);
            var newPos = (float)(objective - curBlock);

            var playBlock = curBlock % MasterSong.SongLength;

            if (!channel.Peaks.ContainsKey(playBlock + "_" + NGLoopModel.ChannelRequired.Left.ToString()))
            {

                channel.LeftPeak = 0;
                channel.RightPeak = 0;
                return;
            }

            if (!channel.Peaks.ContainsKey(playBlock + "_" + NGLoopModel.ChannelRequired.Right.ToString()))
            {
                channel.LeftPeak = 0;
                channel.RightPeak = 0;
                return;
            }

            var peaksLeft = channel.Peaks[playBlock + "_" + NGLoopModel.ChannelRequired.Left.ToString()];
            var peaksRight = channel.Peaks[playBlock + "_" + NGLoopModel.ChannelRequired.Right.ToString()];


            // Offset into the 4096-entry table, rounded down to a multiple of 4.
            var offSet = (int)(peaksPerLoop * newPos);
            offSet -= offSet % 4;

            if (offSet < peaksLeft.Length && offSet < peaksRight.Length)
            {
                channel.LeftPeak = (float)peaksLeft[offSet] / 32767;
                channel.RightPeak = (float)peaksRight[offSet] / 32767;
            }


            // Curves each level as 2p - p², so 0.5 becomes 0.75 and 1 stays 1.
            channel.LeftPeak = (channel.LeftPeak * 2) - (channel.LeftPeak * channel.LeftPeak);
            channel.RightPeak = (channel.RightPeak * 2) - (channel.RightPeak * channel.RightPeak);
        }


        /// <summary>
        /// Number of peak entries stored per block and side.
        /// </summary>
        private static int peaksPerLoop = 4096;

        public class StereoSample
        {
            public byte[] Left;
            public byte[] Right;
        }

        /// <summary>
        /// One channel's rendered sides for a block or window, plus the volume the mix-down
        /// multiplies them by. A side left null was not rendered.
        /// </summary>
        public class StereoBuffer
        {
            public short[] Left;
            public short[] Right;
            public float Volume = 0f;
        }
        /// <summary>
        /// Sets meter levels from the largest absolute sample of each rendered side, capped at
        /// 32767 and scaled to 0..1. A side ranging from -20000 to 15000 gives about 0.61. The
        /// values are ints, so negating -32768 does not overflow.
        /// </summary>
        private void SetPeaks(SongData.Channel aeChannel, StereoBuffer buffer)
        {
            if (buffer.Left != null)
            {
                int peak = buffer.Left.Max();
                int rIn = buffer.Left.Min();

                if (-rIn > peak)
                    peak = -rIn;

                peak = Math.Min(32767, peak);


                aeChannel.LeftPeak = peak / 32767f;
            }

            if (buffer.Right != null)
            {
                int peak = buffer.Right.Max();
                int rIn = buffer.Right.Min();
                if (-rIn > peak)
                    peak = -rIn;

                peak = Math.Min(32767, peak);

                aeChannel.RightPeak = peak / 32767f;
            }
        }

        private short[] PopulateBuffer(bool submitToQueue)
        {
            var buffer = GetBuffer(submitToQueue);
            return buffer;
        }

        /// <summary>
        /// Renders block RenderPosition modulo SongLength as interleaved stereo. It runs the master
        /// channel's GetLoop for each side, which pulls in the sub-mix of every other channel, then
        /// mixes that single buffer using the master mixer as its volume. It optionally queues the
        /// result for waveform drawing and always advances RenderPosition. Without a master
        /// channel, a one-sample array is returned.
        /// </summary>
        private short[] GetBuffer(bool submitToQueue)
        {
            Debug.WriteLine("Rendering " + RenderPosition);
            var masterChannel = game.MasterSong.Channels.FirstOrDefault(x => x.IsMaster);
            if (masterChannel == null)
            {
                return new short[1];
            }

            var buffer = new StereoBuffer { Volume = masterChannel.Mixer };
            buffer.Left = GetLoop(MasterSong, masterChannel, RenderPosition % MasterSong.SongLength, masterChannel, NGLoopModel.ChannelRequired.Left);
            buffer.Right = GetLoop(MasterSong, masterChannel, RenderPosition % MasterSong.SongLength, masterChannel, NGLoopModel.ChannelRequired.Right);
            var sample = MixDown(new List<StereoBuffer> { buffer });
            if (submitToQueue)
            {
                this.BufferQueue.AddBuffer(sample);
            }
            RenderPosition++;

            return sample;
        }

        /// <summary>
        /// Renders every non-master channel for block position and mixes them into one side or into
        /// stereo, as channelRequired asks. The first pass renders each channel that has a block
        /// there, applies solo and mute as zero volume, and updates the meters. The second pass
        /// ducks sidechained channels from their source's peak table, which the first pass fills if
        /// it is not already present.
        /// </summary>
        private short[] GetBuffer(int position, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
        {
            MasterSong.DoSongEnd();

            var buffers = new Dictionary<Guid, StereoBuffer>();
            var soloMode = game.MasterSong.Channels.Any(x => x.IsSolo);

                            // Renders one channel's requested sides. If that throws, the error is
                            // shown as an alert and the channel is left out of the mix.
                            void block(SongData.Channel aeChannel)
            {

                

                if (MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel) != null)
                {

                    try
                    {
                        var buffer = new StereoBuffer();
                        if (channelRequired != NGLoopModel.ChannelRequired.Right) buffer.Left = GetLoop(MasterSong, aeChannel, position % MasterSong.SongLength, aeChannel,
                            NGLoopModel.ChannelRequired.Left);
                        if (channelRequired != NGLoopModel.ChannelRequired.Left) buffer.Right = GetLoop(MasterSong, aeChannel, position % MasterSong.SongLength, aeChannel,
                            NGLoopModel.ChannelRequired.Right);

                        
                        
                        buffer.Volume = aeChannel.Mixer;
                        if (soloMode && !aeChannel.IsSolo)
                        {
                            buffer.Volume = 0f;
                        }

                        if (aeChannel.IsMuted)
                        {
                            buffer.Volume = 0f;
                        }


                        buffers.Add(aeChannel.Id, buffer);
                        SetPeaks(aeChannel, buffer);
                    }
                    catch (Exception e)
                    {
                        game.EZSetAlert("Handled error:", e.Message, AlertTypes.exclamation);
                    }
                }
            }

            // Sidechain gain. An envelope follows the source's peak table, jumping up at once and
            // falling back slowly (0.035% of the gap per sample), and is multiplied by a target
            // taken from the type 1 and 2 curves. The channel is scaled by 1 minus that product,
            // or by the product itself when an InverseChain slot is set. Envelope 1 with target
            // 0.8 gives 0.2, or 0.8 with InverseChain.
            void block1(SongData.Channel aeChannel)
            {
                try
                {
                    if (!buffers.ContainsKey(aeChannel.Id))
                    {
                        return;
                    }
                    if (MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel) != null)
                    {
                        var channelRelation = game.MasterSong.Channels.First(x => x.Id == aeChannel.SideChainSource);

                        var blockData = MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel);
                        var cachedIndex = -1;

                        var buffered = buffers[aeChannel.Id];

                        int blockSize = 0;
                        if (buffered.Left != null)
                        {
                            blockSize = buffered.Left.Length;
                        }
                        else
                        {
                            blockSize = buffered.Right.Length;
                        }

                        float target = 0f;
                        float modFactor = 0f;
                        float currentValue = 0f;
                        float channelCutOf = 0f;
                        bool justDuck = false;

                        for (int i = 0; i < blockSize; i++)
                        {
                            int j = i;

                            float checkPoint = (float)i / blockSize;
                            int index = (int)Math.Floor(512f * checkPoint);

                            float remainder = 512f * ((float)i / blockSize);
                            var modBase = remainder - index;

                            if (index != cachedIndex)
                            {
                                cachedIndex = index;

                                // Type 2 is the default target. A red SideChain or InverseChain
                                // slot uses type 1 instead. Either InverseChain slot sets
                                // justDuck, which stays set for the rest of the block.
                                var origVol = 1 - MathHelpers.Logmanize(GetAutomationValue(blockData, index, 2));
                                var altVol = 1 - MathHelpers.Logmanize(GetAutomationValue(blockData, index, 1));
                                target = origVol;

                                if (aeChannel.RedFilter == FilterDo.SideChain)
                                {
                                    target = altVol;
                                }

                                if (aeChannel.BlueFilter == FilterDo.InverseChain)
                                {
                                    target = origVol;
                                    justDuck = true;
                                }

                                if (aeChannel.RedFilter == FilterDo.InverseChain)
                                {
                                    target = altVol;
                                    justDuck = true;
                                }

                            }


                            var objective = position % MasterSong.SongLength;
                            var packetIn = new short[1];

                            // Uses the source's right table when present, otherwise its left one.
                            // With neither, packetIn keeps length 1 and this sample's gain is left
                            // unchanged.
                            if (channelRelation.Peaks.ContainsKey((objective + "_" + NGLoopModel.ChannelRequired.Left.ToString())))
                            {
                                packetIn = channelRelation.Peaks[(objective + "_" + NGLoopModel.ChannelRequired.Left.ToString())];
                            }

                            if (channelRelation.Peaks.ContainsKey((objective + "_" + NGLoopModel.ChannelRequired.Right.ToString())))
                            {
                                packetIn = channelRelation.Peaks[(objective + "_" + NGLoopModel.ChannelRequired.Right.ToString())];
                            }

                            if (packetIn.Length > 1)
                            {
                                var peaks = packetIn;




                                // The table entry for this point in the block, rounded down to a
                                // multiple of 4. The peak is boosted six times and capped at 1, so
                                // any peak at or above a sixth of full scale saturates the
                                // envelope.
                                int checkIndex = (int)(peaksPerLoop * checkPoint);
                                checkIndex -= checkIndex % 4;

                                if (checkIndex < peaks.Length)
                                {
                                    var tfPeak = peaks[checkIndex] / 32767f;
                                    tfPeak *= 6;

                                    if (tfPeak > 1)
                                    {
                                        tfPeak = 1;
                                    }

                                    if (tfPeak > currentValue)
                                    {
                                        currentValue = tfPeak;
                                    }
                                    else
                                    {
                                        currentValue = MathHelper.Lerp(currentValue, tfPeak, 0.00035f);
                                    }
                                    channelCutOf = currentValue * target;
                                }
                                if (!justDuck)
                                {
                                    channelCutOf = 1 - channelCutOf;
                                }
                                if (buffered.Right != null)
                                {
                                    buffered.Right[i] = (short)(buffered.Right[i] * (channelCutOf));
                                }
                                if (buffered.Left != null)
                                {
                                    buffered.Left[i] = (short)(buffered.Left[i] * (channelCutOf));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }

            }

            // All channels render before any sidechain pass, so every source's peak table for this
            // block exists before it is read.
            foreach (var aeChannel in game.MasterSong.Channels.Where(x => !x.IsMaster).ToList())
            {
                block(aeChannel);
            }
            // Only channels with a sidechain source and a SideChain or InverseChain slot are
            // ducked. A source id with no matching channel makes First throw, which block1 catches
            // and logs.
            foreach (var aeChannel in game.MasterSong.Channels.Where(x => !x.IsMaster && x.SideChainSource != null && x.SideChainSource != Guid.Empty && (x.RedFilter == FilterDo.SideChain || x.BlueFilter == FilterDo.SideChain || x.RedFilter == FilterDo.InverseChain || x.BlueFilter == FilterDo.InverseChain)).ToList())
            {
                block1(aeChannel);
            }
           
            // Mixes the channel buffers into the requested side, or into stereo, through the
            // shared limiter.
            var sample = MixDown(buffers.Values.ToList(), channelRequired);


            return sample;
        }

        /// <summary>
        /// Does the same two-pass render and sidechain processing as GetBuffer(int), but returns
        /// the channels' buffers unmixed.
        /// </summary>
        private List<StereoBuffer> GetBufferNoMixDown(int position, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
        {
            MasterSong.DoSongEnd();

            var buffers = new Dictionary<Guid, StereoBuffer>();
            var soloMode = game.MasterSong.Channels.Any(x => x.IsSolo);

            void block(SongData.Channel aeChannel)
            {
                if (MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel) != null)
                {

                    try
                    {
                        var buffer = new StereoBuffer();
                        if (channelRequired != NGLoopModel.ChannelRequired.Right) buffer.Left = GetLoop(MasterSong, aeChannel, position % MasterSong.SongLength, aeChannel,
                        NGLoopModel.ChannelRequired.Left);
                        if (channelRequired != NGLoopModel.ChannelRequired.Left) buffer.Right = GetLoop(MasterSong, aeChannel, position % MasterSong.SongLength, aeChannel,
                                NGLoopModel.ChannelRequired.Right);

                        buffer.Volume = aeChannel.Mixer;
                        if (soloMode && !aeChannel.IsSolo)
                        {
                            buffer.Volume = 0f;
                        }

                        if (aeChannel.IsMuted)
                        {
                            buffer.Volume = 0f;
                        }

                        buffers.Add(aeChannel.Id, buffer);
                        SetPeaks(aeChannel, buffer);
                    }
                    catch (Exception e)
                    {
                        game.EZSetAlert("Handled error:", e.Message, AlertTypes.exclamation);
                    }
                }
            }

            void block1(SongData.Channel aeChannel)
            {
                try
                {


                    if (!buffers.ContainsKey(aeChannel.Id))
                    {
                        return;
                    }

                    if (MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel) != null)
                    {
                        var channelRelation = game.MasterSong.Channels.First(x => x.Id == aeChannel.SideChainSource);


                        var blockData = MasterSong.SafeGetBlock(position % MasterSong.SongLength, aeChannel);
                        var cachedIndex = -1;

                        var buffered = buffers[aeChannel.Id];

                        int blockSize = 0;
                        if (buffered.Left != null)
                        {
                            blockSize = buffered.Left.Length;
                        }
                        else
                        {
                            blockSize = buffered.Right.Length;
                        }

                        float target = 0;
                        float modFactor = 0;
                        float currentValue = 0f;
                        float channelCutOf = 0f;
                        bool justDuck = false;

                        for (int i = 0; i < blockSize; i++)
                        {
                            int j = i;

                            float checkPoint = (float)i / blockSize;
                            int index = (int)Math.Floor(512f * checkPoint);

                            float remainder = 512f * ((float)i / blockSize);
                            var modBase = remainder - index;

                            if (index != cachedIndex)
                            {
                                cachedIndex = index;

                                var origVol = 1 - MathHelpers.Logmanize(GetAutomationValue(blockData, index, 2));
                                var altVol = 1 - MathHelpers.Logmanize(GetAutomationValue(blockData, index, 1));
                                target = origVol;

                                if (aeChannel.RedFilter == FilterDo.SideChain)
                                {
                                    target = altVol;
                                }

                                if (aeChannel.BlueFilter == FilterDo.InverseChain)
                                {
                                    target = origVol;
                                    justDuck = true;
                                }

                                if (aeChannel.RedFilter == FilterDo.InverseChain)
                                {
                                    target = altVol;
                                    justDuck = true;
                                }

                            }


                            var objective = position % MasterSong.SongLength;
                            var packetIn = new short[1];

                            if (channelRelation.Peaks.ContainsKey((objective + "_" + NGLoopModel.ChannelRequired.Left.ToString())))
                            {
                                packetIn = channelRelation.Peaks[(objective + "_" + NGLoopModel.ChannelRequired.Left.ToString())];
                            }

                            if (channelRelation.Peaks.ContainsKey((objective + "_" + NGLoopModel.ChannelRequired.Right.ToString())))
                            {
                                packetIn = channelRelation.Peaks[(objective + "_" + NGLoopModel.ChannelRequired.Right.ToString())];
                            }

                            if (packetIn.Length > 1)
                            {
                                var peaks = packetIn;

                                int checkIndex = (int)(peaksPerLoop * checkPoint);

                                checkIndex -= checkIndex % 4;

                                if (checkIndex < peaks.Length)
                                {
                                    var tfPeak = peaks[checkIndex] / 32767f;
                                    tfPeak *= 6;
                                    if (tfPeak > 1)
                                    {
                                        tfPeak = 1;
                                    }

                                    if (tfPeak > currentValue)
                                    {
                                        currentValue = tfPeak;
                                    }
                                    else
                                    {
                                        currentValue = MathHelper.Lerp(currentValue, tfPeak, 0.00035f);
                                    }
                                    channelCutOf = currentValue * target;

                                }

                                if (!justDuck)
                                {
                                    channelCutOf = 1 - channelCutOf;
                                }

                                if (buffered.Right != null)
                                {
                                    buffered.Right[i] = (short)(buffered.Right[i] * (channelCutOf));
                                }
                                if (buffered.Left != null)
                                {
                                    buffered.Left[i] = (short)(buffered.Left[i] * (channelCutOf));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }

            }

            foreach (var aeChannel in game.MasterSong.Channels.Where(x => !x.IsMaster).ToList())
            {
                block(aeChannel);
            }
            foreach (var aeChannel in game.MasterSong.Channels.Where(x => !x.IsMaster && x.SideChainSource != null && x.SideChainSource != Guid.Empty && (x.RedFilter == FilterDo.SideChain || x.BlueFilter == FilterDo.SideChain || x.RedFilter == FilterDo.InverseChain || x.BlueFilter == FilterDo.InverseChain)).ToList())
            {
                block1(aeChannel);
            }

            List<StereoBuffer> returnBuffers = buffers.Values.ToList();

            return returnBuffers;
        }

        /// <summary>
        /// Sums and interleaves per-channel windows for the pro path. The output length comes from
        /// the first buffer's left side, doubled for stereo, and shorter buffers contribute nothing
        /// past their end. It uses the same limiter retry loop as MixDown, and returns null when
        /// there are no buffers so the caller can substitute silence.
        /// </summary>
        private short[] NewMixDown(List<StereoBuffer> buffers, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
        {
            using (new BenchMark("New Mix down", "NewMixDown"))
            {
                if (buffers == null || buffers.Count == 0)
                {
                    return null;
                }


                var length = buffers.First().Left.Length * 2;
                int inc = 2;
                // Buffers have now been retrieved, we can now do a mix down and apply end effects...
                if (channelRequired != NGLoopModel.ChannelRequired.Stereo)
                {
                    length /= 2;
                    inc = 1;
                }
                var finalBuffer = new short[length];

                if (game.MasterSong.SongLength == 0)
                {
                    return finalBuffer;
                }

                bool doLoop = true;

                // Limiter steps scale with bufferSize. At 8192 the gain falls by 0.003 per retry
                // and recovers by 0.0004 per buffer.
                float attack = bufferSize / 8192f * .003f;
                float release = bufferSize / 8192f * .0004f;

                while (doLoop)
                {

                    var maxL = 0;
                    var maxR = 0;

                    var aIndex = 0;

                    for (int i = 0; i < length; i += inc)
                    {
                        finalBuffer[i] = 0;
                        if (channelRequired == NGLoopModel.ChannelRequired.Stereo)
                        {
                            finalBuffer[i + 1] = 0;
                        }
                        var totalAmp = 0;
                        var totalAmp2 = 0;

                        foreach (var buffer in buffers)
                        {
                            if (channelRequired != NGLoopModel.ChannelRequired.Right)
                            {
                                if (buffer != null &&
                                    aIndex < buffer.Left.Length)
                                    totalAmp += (int)((buffer.Left[aIndex] * Limiter) * buffer.Volume);
                            }
                            if (channelRequired != NGLoopModel.ChannelRequired.Left)
                            {
                                if (buffer != null && aIndex < buffer.Right.Length)
                                    totalAmp2 += (int)((buffer.Right[aIndex] * Limiter) * buffer.Volume);
                            }
                        }

                        if (totalAmp > maxL)
                        {
                            maxL = totalAmp;
                        }

                        if (-totalAmp > maxL)
                        {
                            maxL = -totalAmp;
                        }

                        if (totalAmp2 > maxR)
                        {
                            maxR = totalAmp2;
                        }

                        if (-totalAmp2 > maxR)
                        {
                            maxR = -totalAmp2;
                        }

                        var indexAt = i;

                        if (channelRequired != NGLoopModel.ChannelRequired.Right)
                        {
                            finalBuffer[indexAt] = (short)totalAmp;
                            indexAt++;



                        }

                        if (channelRequired != NGLoopModel.ChannelRequired.Left)
                        {
                            finalBuffer[indexAt] = (short)totalAmp2;
                        }



                        aIndex++;
                    }

                    if (maxL > 32767 || maxR > 32767)
                    {
                        Limiter -= attack;
                        if (Limiter < 0)
                        {
                            Limiter = 0;
                        }
                    }
                    else
                    {
                        if (Limiter < 1)
                        {
                            Limiter += release;
                        }
                        else
                        {
                            Limiter = 1;
                        }

                        doLoop = false;
                    }
                }

                return finalBuffer;
            }
        }

        /// <summary>
        /// Sums per-channel block buffers into bufferSize / 2 shorts, interleaved for stereo or for
        /// one side only, with each sample scaled by Limiter and the buffer's Volume. Two channels
        /// at 20000 with volume 1 sum to 40000, which forces another pass with a lower Limiter.
        /// Positions beyond a buffer's length contribute nothing, and the output is all zeros when
        /// the song has no blocks.
        /// </summary>
        private short[] MixDown(List<StereoBuffer> buffers, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
        {
            using (new BenchMark("Mix down", "MixDown"))
            {

                int length1 = bufferSize / 2;
                int inc = 2;
                // Buffers have now been retrieved, we can now do a mix down and apply end effects...
                if (channelRequired != NGLoopModel.ChannelRequired.Stereo)
                {
                    length1 /= 2;
                    inc = 1;
                }
                var finalBuffer = new short[length1];

                if (game.MasterSong.SongLength == 0)
                {
                    return finalBuffer;
                }

                bool doLoop = true;

                float attack = bufferSize / 8192f * .003f;
                float release = bufferSize / 8192f * .0004f;

                // Mixes, and if any sum exceeds 32767 in magnitude, lowers Limiter and mixes
                // again. At Limiter 0 every sum is 0, so the loop always ends. Once a pass fits,
                // that result is kept.
                while (doLoop)
                {

                    var maxL = 0;
                    var maxR = 0;

                    var aIndex = 0;

                    for (int i = 0; i < length1; i += inc)
                    {
                        finalBuffer[i] = 0;
                        if (channelRequired == NGLoopModel.ChannelRequired.Stereo)
                        {
                            finalBuffer[i + 1] = 0;
                        }
                        var totalAmp = 0;
                        var totalAmp2 = 0;

                        foreach (var buffer in buffers)
                        {
                            if (channelRequired != NGLoopModel.ChannelRequired.Right)
                            {
                                if (buffer != null &&
                                    aIndex < buffer.Left.Length)
                                    totalAmp += (int)((buffer.Left[aIndex] * Limiter) * buffer.Volume);
                            }
                            if (channelRequired != NGLoopModel.ChannelRequired.Left)
                            {
                                if (buffer != null && aIndex < buffer.Right.Length)
                                    totalAmp2 += (int)((buffer.Right[aIndex] * Limiter) * buffer.Volume);
                            }
                        }

                        if (totalAmp > maxL)
                        {
                            maxL = totalAmp;
                        }

                        if (-totalAmp > maxL)
                        {
                            maxL = -totalAmp;
                        }

                        if (totalAmp2 > maxR)
                        {
                            maxR = totalAmp2;
                        }

                        if (-totalAmp2 > maxR)
                        {
                            maxR = -totalAmp2;
                        }

                        var indexAt = i;

                        if (channelRequired != NGLoopModel.ChannelRequired.Right)
                        {
                            // In a kept pass every sum lies within ±32767, so these casts do not
                            // wrap.
                            finalBuffer[indexAt] = (short)totalAmp;
                            indexAt++;
                        }

                        if (channelRequired != NGLoopModel.ChannelRequired.Left)
                        {
                            finalBuffer[indexAt] = (short)totalAmp2;
                        }

                        aIndex++;
                    }

                    if (maxL > 32767 || maxR > 32767)
                    {
                        // Attack on overflow: lowers the shared gain and redoes the whole buffer.
                        Limiter -= attack;
                        if (Limiter < 0)
                        {
                            Limiter = 0;
                        }
                    }
                    else
                    {
                        if (Limiter < 1)
                        {
                            // Release: raises the gain by one step per buffer that fits. After it
                            // passes 1, the next buffer that fits sets it back to exactly 1.
                            Limiter += release;
                        }
                        else
                        {
                            Limiter = 1;
                        }

                        doLoop = false;
                    }
                }

                return finalBuffer;
            }
        }
    }
}
