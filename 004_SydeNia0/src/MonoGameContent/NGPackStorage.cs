/*
 * Builds the catalogue of licensed loop packs and decodes their audio into tempo-fitted,
 * four-slice buffers for playback and waveform display. SyncPacks scans the pack folder for .toc
 * files and marks those matching a licensed loop-pack product. ProcessInstalledPacks then turns
 * each marked pack into channel types, packs and loop models whose ids come from GuidBuilder.
 * GetLoop resolves a song channel's pack and loop ids back to those models, and LoadUnloadedLoops
 * or GetSliceAsByteArray decode audio through WrappedDecodeFile, which shares decoded buffers
 * across all loops via the static WrappedCache. Waveform rendering is not done inline but queued
 * as actions on NonDrawActions for the caller to run later with the graphics device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using selbevex;
using static selbevex.SongData;
using dorvezo.AudioDecoder;
using dorvezo.valleVio;
using dorvezo.Helpers;
using dorvezo.Helpers.CSharpWavPack;
using CSCore.Codecs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SolmeTro;
using Color = Microsoft.Xna.Framework.Color;
using System.Runtime.CompilerServices;

namespace dorvezo
{
   public class NGPackStorage
   {
      /// <summary>
      /// Collects each distinct loop referenced by the master song's blocks and decodes it,
      /// reporting progress as it goes.
      /// </summary>
      public void LoadUnloadedLoops(Game1 game)
      {
         // The shared decode cache is emptied first, so loops decoded in this pass start from an
         // empty cache rather than reusing buffers fitted for an earlier tempo or setting.
         WrappedCache.Clear();

         List<NGLoopModel> loops = new List<NGLoopModel>();

         foreach (Channel masterSongChannel in game.MasterSong.Channels)
         {
            // Blocks without both a loop id and a pack id are ignored, and null entries in the
            // dictionary are skipped.
            foreach (BlockData blocksValue in masterSongChannel.Blocks.Values.Where(x => x != null && x.Loop != null && x.Pack != null))
            {
               // Each lookup uses First, which throws when the channel format, pack id or loop id
               // has no match; the catch logs the message and moves on, so a block whose pack is
               // not installed is simply not loaded.
               try
               {
                  // Channel types are matched to the channel's format by name, ignoring case.
                  ChannelTypeModel ctm = game.NGPackStorage.ChannelTypes.First(x =>
                     x.Name.ToLower() == masterSongChannel.ChannelFormat.ToLower());
                  NGPackModel pack =
                     ctm.Packs.First(pp => pp.PackId == blocksValue.Pack);
                  NGLoopModel loop = pack.Loops.First(pp => pp.Id == blocksValue.Loop);
                  // Several blocks can point at the same loop; Contains compares by reference, as
                  // NGLoopModel does not override Equals, so each model is listed and decoded
                  // once.
                  if (!loops.Contains(loop))
                  {
                     loops.Add(loop);
                  }
               }
               catch (Exception ex)
               {
                  Debug.WriteLine(ex.Message);
               }
            }
         }

         using (ProgressManager.ProgressInstance progress =
            new ProgressManager.ProgressInstance
                {Text = "Loading Loops", MaxValue = loops.Count, Texture = AlertTypes.disk})
         {
            int val = 0;
            foreach (NGLoopModel ngLoopModel in loops)
            {
               // The song's TimeStretch flag is passed both as timeStretch, used for decoding, and
               // as ts, recorded on the slices. LoadAudio returns at once for a model it has
               // already loaded, since its private flag is set on the first call and never
               // cleared, so only loops not yet loaded do work here.
               ngLoopModel.LoadAudio(game.MasterSong.BPM, game.MasterSong.TimeStretch, game.GraphicsDevice,
                  game.MasterSong.TimeStretch, game.MasterSong.FFT, game.MasterSong.Normalize, game.pixel,
                  ref game.NGPackStorage.NonDrawActions);
               // CurrentValue is set before val is incremented, so with three loops the bar
               // reports 0, 1 and 2 against a maximum of 3.
               progress.CurrentValue = val;
               val++;
            }
         }
      }


      /// <summary>
      /// Deferred graphics work, such as the waveform rendering queued by RequestImageGeneration;
      /// it is handed by ref to the loop models, which append to it.
      /// </summary>
      public List<Action> NonDrawActions = new List<Action>();

      /// <summary>
      /// Resolves a loop by the index of a channel in the master song. A null pack or loop id gives
      /// null, as does a pack id absent from the channel type. A channel format with no matching
      /// channel type, or a loop id absent from the pack, throws from First. ChannelTypes is null
      /// until ProcessInstalledPacks has run, so a call before then throws.
      /// </summary>
      public NGLoopModel GetLoop(SongData masterSong, int channel, Guid? pack, Guid? loop)
      {
         if (pack == null || loop == null)
            return null;

         ChannelTypeModel ctm = ChannelTypes.First(ct =>
            ct.Name.ToLower() == masterSong.Channels[channel].ChannelFormat.ToLower());

         if (ctm.Packs.All(packi => packi.PackId != pack))
            return null;

         NGPackModel p = ctm.Packs.First(packi => packi.PackId == pack);
         return p.Loops.First(loopi => loopi.Id == loop);
      }

      /// <summary>
      /// Same lookup as the index overload, but given the channel itself. A missing loop id gives
      /// null instead of throwing because FirstOrDefault is used, and a null Loops list also gives
      /// null. Null entries in Loops would match only a null loop id, which the guard above already
      /// returns for.
      /// </summary>
      public NGLoopModel GetLoop(SongData masterSong, Channel channel, Guid? pack, Guid? loop)
      {
         if (pack == null || loop == null)
            return null;

         ChannelTypeModel ctm = ChannelTypes.First(ct => ct.Name.ToLower() == channel.ChannelFormat.ToLower());

         if (ctm.Packs.All(packi => packi.PackId != pack))
            return null;

         NGPackModel p = ctm.Packs.First(packi => packi.PackId == pack);
         return p.Loops?.FirstOrDefault(loopi => loopi == null ? loop == null : loopi.Id == loop);
      }

      /// <summary>
      /// Strict lookup by channel type name and non-nullable ids; any miss throws from First.
      /// </summary>
      public NGLoopModel GetLoop(String chanType, Guid pack, Guid loop)
      {
         return ChannelTypes.First(ct => ct.Name.ToLower() == chanType.ToLower()).Packs
            .First(packi => packi.PackId == pack).Loops.First(loopi => loopi.Id == loop);
      }

      /// <summary>
      /// Filled by GetInstalledPacks during SyncPacks; ProcessInstalledPacks reads only the entries
      /// whose IsCorrectlyLicensed was set there.
      /// </summary>
      public List<InstalledPackDetails> InstalledPacks = new List<InstalledPackDetails>();


      /// <summary>
      /// One .toc file found in the pack folder, with the display name and product id parsed from
      /// its file name and the text of an optional .csm file beside it.
      /// </summary>
      public class InstalledPackDetails
      {
         public string FullPath { get; set; }
         public string FileName { get; set; }
         public string Name { get; set; }
         public Guid Id { get; set; }
         public bool IsCurrentVersion { get; set; }
         public bool IsCorrectlyLicensed { get; set; }
         public string Checksum { get; set; }
      }

      /// <summary>
      /// One top-level folder of an installed pack. Name is the folder name and is what song
      /// channels' ChannelFormat is matched against, ignoring case; ChannelType is the lowercased
      /// text after the last underscore and picks Color.
      /// </summary>
      public class ChannelTypeModel
      {
         public Guid ProductId { get; set; }
         public string ChannelType { get; set; }
         public string Name { get; set; }
         public string PackName { get; set; }
         public String PrettyNameName { get; set; }
         public Texture2D ChannelImage { get; set; }
         public Color Color { get; set; }

         public List<NGPackModel> Packs
         {
            get;
            set;
         } = new List<NGPackModel>();
      }

      /// <summary>
      /// One subfolder inside a channel type folder; PackId is GuidBuilder(product id, pack number,
      /// 0), so it shares its prefix with the ids of its loops.
      /// </summary>
      public class NGPackModel
      {
         public Guid PackId;
         public Texture2D PackImage;
         public string Name;
         public string Author;
         public string NameWithControlChars { get; set; }
         public Texture2D ArtistImage;

         public Texture2D ArtistImageMini;

         public List<NGLoopModel> Loops
         {
            get;
            set;
         } = new List<NGLoopModel>();
      }

      /// <summary>
      /// One audio file of a pack, decoded into per-channel byte arrays of 16-bit samples that are
      /// fitted to four slices whose length follows the song's tempo.
      /// </summary>
      public class NGLoopModel
      {
         public enum ChannelRequired
         {
            Left,
            Right,
            Stereo
         }

         /// <summary>
         /// Key and payload of the shared decode cache: a decode is reused only when the file name
         /// (ignoring case), BPM, time-stretch, FFT and normalize flags all match. LastAccessed is
         /// refreshed on each hit.
         /// </summary>
         public class WrappedCacheItem
         {
            public string FileName { get; set; }
            public int BPM { get; set; }
            public bool TimeStretch { get; set; }
            public bool FFT { get; set; }
            public byte[] Left { get; set; }
            public byte[] Right { get; set; }
            public bool Normalize { get; set; }
            public DateTime LastAccessed { get; set; }
         }

         public Guid Id { get; set; }
         public string Name { get; set; }
         public string PackName { get; set; }
         public string Path { get; set; }
         public byte[] FullAudioLeft { get; set; }
         public byte[] FullAudioRight { get; set; }

         /// <summary>
         /// Combined again on every read rather than stored; when one channel is missing the other
         /// is used for both sides, and with neither it returns null.
         /// </summary>
         public byte[] FullAudioStereo
         {
            get
            {
               if (FullAudioLeft == null && FullAudioRight == null)
               {
                  return null;
               }
               return SampleHelper.StereoCombine(FullAudioLeft ?? FullAudioRight, FullAudioRight ?? FullAudioLeft);
            }
         }


         /// <summary>
         /// Starts with four empty entries; LoadAudio and GetSliceAsByteArray fill indexes 0 to 3
         /// with consecutive quarters of the fitted audio.
         /// </summary>
         public Slice[] Slices
         {
            get;
            set;
         } = new Slice[4];

         public Texture2D HighResolutionWaveImage { get; set; }
         public String PrettyName { get; set; }
         public string Author { get; set; }

         /// <summary>
         /// Each flag limits its request to once per model; neither is reset anywhere in this
         /// class.
         /// </summary>
         private bool requestedImageGen = false;
         private bool requestedAudioLoad = false;

         /// <summary>
         /// Decodes the file once for this model and cuts it into four slices. byteLength is the
         /// size of one slice at two bytes per sample: if BpmToSamples returned 22050, each slice
         /// holds 44100 bytes and the fitted buffer holds 176400.
         /// </summary>
         public void LoadAudio(int beatsPerMinute, bool timeStretch, GraphicsDevice gd, bool ts, bool fft,
            bool normalize, Texture2D pixel, ref List<Action> nonDrawActions)
         {
            if (!requestedAudioLoad)
            {
               requestedAudioLoad = true;
               Debug.WriteLine("Loading audio for " + Path);
               int byteLength = (MathHelpers.BpmToSamples(beatsPerMinute) * 2);
               int fullLength = byteLength * 4;
               (byte[] FullAudioLeft, byte[] FullAudioRight) = WrappedDecodeFile(Path, beatsPerMinute,
                  timeStretch,
                  fft, normalize);
               // The copies read this.FullAudioLeft and this.FullAudioRight, which
               // WrappedDecodeFile assigns on both its cached and decoding paths; the locals
               // deconstructed above shadow those names but are not what gets sliced.
               for (int i = 0; i < 4; i++)
               {
                  Slices[i] = new Slice();
                  Slices[i].SliceSoundLeft = new byte[byteLength];
                  Slices[i].SliceSoundRight = new byte[byteLength];

                  // Slice i starts at byte byteLength * i, so the four slices together need the
                  // full buffer of byteLength * 4 bytes that WrappedDecodeFile fits the audio to.
                  Buffer.BlockCopy(this.FullAudioLeft, byteLength * i, Slices[i].SliceSoundLeft, 0,
                     byteLength);
                  Buffer.BlockCopy(this.FullAudioRight, byteLength * i, Slices[i].SliceSoundRight, 0,
                     byteLength);
                  // CachedFFT is left at its default of false here, so a later GetSliceAsByteArray
                  // call with fft true misses the slice check and rebuilds.
                  Slices[i].CachedTimeStretch = ts;
                  Slices[i].CachedBPM = beatsPerMinute;
               }

               // Waveform rendering can be queued now that FullAudioLeft is set.
               RequestImageGeneration(gd, ref nonDrawActions, pixel);
            }
         }

         /// <summary>
         /// Same result as GetSliceAsByteArray, with the returned bytes reinterpreted as 16-bit
         /// samples.
         /// </summary>
         public short[] GetSliceAsShortArray(int slice, int beatsPerMinute, GraphicsDevice gd, bool ts, bool fft,
            bool normalize, Texture2D pixel, ref List<Action> nonDrawActions, ChannelRequired channelRequired)
         {
            return (SampleHelper.ByteConverter.ShortArrayFromByteArray(GetSliceAsByteArray(slice, beatsPerMinute, gd, ts,
               fft, normalize, pixel, ref nonDrawActions, channelRequired)));
         }

         /// <summary>
         /// Returns one slice's bytes, or with returnEntire the whole fitted buffer, for the
         /// requested channel. If the slice was built with the same FFT, BPM and time-stretch
         /// settings it is returned directly. Otherwise the file is decoded again, possibly from
         /// WrappedCache, and all four slices are rebuilt for the new settings. The normalize flag
         /// is not part of this check, and a slice index outside 0 to 3 throws.
         /// </summary>
         public byte[] GetSliceAsByteArray(int slice, int beatsPerMinute, GraphicsDevice gd, bool ts, bool fft,
            bool normalize, Texture2D pixel, ref List<Action> nonDrawActions, ChannelRequired channelRequired,
            bool avoidImageGen = false, bool returnEntire = false)
         {
            if (Slices == null)
            {
               throw new NullReferenceException();
            }

            // Example: slices built at 120 BPM fail this test for a call at 125 BPM, so everything
            // below re-slices at the new length.
            if (Slices[slice] != null && Slices[slice].CachedFFT == fft && Slices[slice].CachedBPM == beatsPerMinute &&
                Slices[slice].CachedTimeStretch == ts)
            {
               // A returnEntire request skips this early return even when the slices match, and
               // always goes through the rebuild below.
               if (returnEntire == false)
               {
                  switch (channelRequired)
                  {
                     case ChannelRequired.Stereo:
                        return Slices[slice].SliceSoundStereo;
                     case ChannelRequired.Left:
                        return Slices[slice].SliceSoundLeft;
                     case ChannelRequired.Right:
                        return Slices[slice].SliceSoundRight;
                  }
               }
            }

            (byte[] FullAudioLeft, byte[] FullAudioRight) decoded;

            int byteLength = (MathHelpers.BpmToSamples(beatsPerMinute) * 2);
            int fullLength = byteLength * 4;

            // The result is not read from decoded; the slicing below uses the properties that
            // WrappedDecodeFile assigns.
            decoded = WrappedDecodeFile(Path, beatsPerMinute, ts, fft, normalize);

            for (int i = 0; i < 4; i++)
            {
               // Existing Slice objects are reused so their SliceImage stays; only their sound
               // arrays and recorded settings are replaced.
               if (Slices[i] != null)
               {
                  Slices[i].SliceSoundLeft = new byte[byteLength];
                  Slices[i].SliceSoundRight = new byte[byteLength];
               }
               else
               {
                  Slices[i] = new Slice();
                  Slices[i].SliceSoundLeft = new byte[byteLength];
                  Slices[i].SliceSoundRight = new byte[byteLength];
               }

               Slices[i].CachedFFT = fft;
               Slices[i].CachedBPM = beatsPerMinute;
               Slices[i].CachedTimeStretch = ts;

               Buffer.BlockCopy(this.FullAudioLeft, byteLength * i, Slices[i].SliceSoundLeft, 0,
                  byteLength);
               Buffer.BlockCopy(this.FullAudioRight, byteLength * i, Slices[i].SliceSoundRight, 0, byteLength);
            }

            // avoidImageGen lets callers that only want samples skip queuing a render;
            // RequestImageGeneration itself queues at most once per model.
            if (!avoidImageGen)
            {
               RequestImageGeneration(gd, ref nonDrawActions, pixel);
            }

            // Left and Right return the model's properties, which are the same arrays held in
            // WrappedCache; Stereo is combined fresh on each read.
            if (returnEntire)
            {
               switch (channelRequired)
               {
                  case ChannelRequired.Stereo:
                     return FullAudioStereo;
                  case ChannelRequired.Left:
                     return FullAudioLeft;
                  case ChannelRequired.Right:
                     return FullAudioRight;
               }
            }

            switch (channelRequired)
            {
               case ChannelRequired.Stereo:
                  return Slices[slice].SliceSoundStereo;
               case ChannelRequired.Left:
                  return Slices[slice].SliceSoundLeft;
               case ChannelRequired.Right:
                  return Slices[slice].SliceSoundRight;
               // Stereo is also the fallback for any value outside the three enum members.
               default:
                  return Slices[slice].SliceSoundStereo;
            }
         }

         /// <summary>
         /// Loads a file's audio, scales it by its peak and fits it to four slices at targetBPM,
         /// sets FullAudioLeft and FullAudioRight, and returns those same arrays. Results are
         /// shared through the static WrappedCache, so two models decoding the same file with the
         /// same settings hold the same array instances. The fileName argument serves only as the
         /// cache key; the decode itself reads this model's Path.
         /// </summary>
         public (byte[] Left, byte[] Right) WrappedDecodeFile(string fileName, int targetBPM, bool timeStretch,
            bool fft,
            bool normalize)
         {
            // fft is overwritten with false before any use, so the lookup, the fitting calls and
            // the stored item all carry false whatever the caller passed.
            fft = false;
            WrappedCacheItem cached = WrappedCache.FirstOrDefault(x =>
               x.FileName.ToLower() == fileName.ToLower() && x.TimeStretch == timeStretch &&
               x.BPM == targetBPM && x.FFT == fft && x.Normalize == normalize);
            if (cached != null)
            {
               // The hit path also assigns the model's properties, because LoadAudio and
               // GetSliceAsByteArray slice from them rather than from the returned tuple.
               cached.LastAccessed = DateTime.Now;
               Debug.WriteLine("Returning cached item: " + cached.FileName + " " + cached.BPM + "bpm, ts:" +
                               cached.TimeStretch
                               + ", FFT:" + cached.FFT);

               FullAudioLeft = cached.Left;
               FullAudioRight = cached.Right;
               return (cached.Left, cached.Right);
            }

            float outputVolume = .6f;
            // Peaks are scaled to 60 percent of full scale: (int)(32767 * 0.6) is 19660.
            int scaleTo = ((int) (32767f * outputVolume));


            (byte[] FullAudioLeft, byte[] FullAudioRight) decoded;

            int byteLength = (MathHelpers.BpmToSamples(targetBPM) * 2);
            int fullLength = byteLength * 4;

            decoded = AudioDecoderManager.DecodeFile(Path);

            //scaleTiming
            int len = decoded.FullAudioLeft.Length;
            // For paths containing either of these two markers, the byte length is forced to
            // BpmToSamples(98) * 8 instead of the decoded length.
            if (Path.Contains("2.0_Edition__") ||
                Path.Contains("hamster_Edit"))
            {
               // set size to default length
               len = MathHelpers.BpmToSamples(98) * 8;
            }

            // len is a byte count here, so len / 2 shorts hold exactly the len bytes copied below.
            short[] short_l = new short[len / 2];
            short[] short_r = new short[len / 2];

            Buffer.BlockCopy(decoded.FullAudioLeft, 0, short_l, 0, len);
            Buffer.BlockCopy(decoded.FullAudioRight, 0, short_r, 0, len);

            // The loudest absolute sample across both channels sets one gain for both, so their
            // balance is kept.
            int maxPositiveValue_l = short_l.Max();
            int maxPositiveValue_r = short_r.Max();

            int maxNegativeValue_l = short_l.Min();
            int maxNegativeValue_r = short_r.Min();


            maxPositiveValue_l = MathHelper.Max(maxPositiveValue_l, Math.Abs(maxNegativeValue_l));
            maxPositiveValue_r = MathHelper.Max(maxPositiveValue_r, Math.Abs(maxNegativeValue_r));

            int loudness_value = MathHelper.Max(maxPositiveValue_l, maxPositiveValue_r);

            // Example: a peak of 32767 gives a scale of 32767 / 19660 ≈ 1.667, so every sample is
            // divided by that and the peak lands at 19660; a quiet file peaking at 9830 gives 0.5,
            // and its samples are doubled.
            float scale = loudness_value / ((float) scaleTo);

            // From here on, len counts samples rather than bytes.
            len /= 2;

            for (int j = 0; j < len; j++)
            {
               short_l[j] = (short) (short_l[j] / scale);
               short_r[j] = (short) (short_r[j] / scale);
            }

            // Time stretch audio
            if (short_l.Length != (fullLength / 2))
            {
               // Reached when the source sample count differs from fullLength / 2, the sample
               // count of four slices; otherwise the scaled samples are copied through at their
               // existing size.
               short[] fitted_l = null;
               short[] fitted_r = null;
               if (timeStretch)
               {
                  // mult is target samples over source samples: below 1 the loop is shortened,
                  // above 1 it is lengthened. Example: with a target of 88200 samples, a source of
                  // 100000 gives mult ≈ 0.88 and the 0.25 argument, and a source of 80000 gives ≈
                  // 1.10 and 0.75.
                  float mult = ((fullLength / 2f) / len);

                  if (mult != 1)
                  {
                     if (mult < 1)
                     {
                        fitted_l = SampleHelper.GetFitedDataNew(short_l, fullLength / 2, 128,
                           .25f, fft, normalize);
                        fitted_r = SampleHelper.GetFitedDataNew(short_r, fullLength / 2, 128,
                           .25f, fft, normalize);
                     }
                     else
                     {
                        fitted_l = SampleHelper.GetFitedDataNew(short_l, fullLength / 2, 128,
                           .75f, fft, normalize);
                        fitted_r = SampleHelper.GetFitedDataNew(short_r, fullLength / 2, 128,
                           .75f, fft, normalize);
                     }
                  }
               }
               else
               {
                  // Without time stretching, SimpleStretch resamples the audio to the target
                  // sample count.
                  fitted_l = SampleHelper.SimpleStretch(short_l, fullLength / 2);
                  fitted_r = SampleHelper.SimpleStretch(short_r, fullLength / 2);
               }

               // The buffers are sized from the fitted arrays, at two bytes per sample.
               FullAudioLeft = new byte[fitted_l.Length * 2];
               FullAudioRight = new byte[fitted_r.Length * 2];
               Buffer.BlockCopy(fitted_l, 0, FullAudioLeft, 0, fitted_l.Length * 2);
               Buffer.BlockCopy(fitted_r, 0, FullAudioRight, 0, fitted_r.Length * 2);
            }
            else
            {
               // Lengths already match, so both channels keep their scaled samples in buffers of
               // exactly fullLength bytes.
               FullAudioLeft = new byte[fullLength];
               FullAudioRight = new byte[fullLength];
               Buffer.BlockCopy(short_l, 0, FullAudioLeft, 0, short_l.Length * 2);
               Buffer.BlockCopy(short_r, 0, FullAudioRight, 0, short_l.Length * 2);
            }

            // The stored item holds the same arrays as the model's properties, with no copy, so
            // changing them in place would alter every model sharing the entry.
            WrappedCache.Add(new WrappedCacheItem()
            {
               BPM = targetBPM, FileName = fileName, FFT = fft, TimeStretch = timeStretch, Left = FullAudioLeft,
               Right = FullAudioRight, LastAccessed = DateTime.Now, Normalize = normalize
            });

            return (FullAudioLeft, FullAudioRight);
         }

         /// <summary>
         /// Queues an action that draws FullAudioLeft as a 4096 by 512 waveform into a render
         /// target and stores it as HighResolutionWaveImage. It queues at most once per model.
         /// Nothing is queued while FullAudioLeft is null, and the flag then stays unset, so a
         /// later call can still queue. The action switches the device's render target and sets it
         /// back to null, so it has to run where the caller owns the GraphicsDevice.
         /// </summary>
         public void RequestImageGeneration(GraphicsDevice gd, ref List<Action> nonDrawActions, Texture2D pixel)
         {
            if (!requestedImageGen)
            {
               if (FullAudioLeft != null)
               {
                  requestedImageGen = true;
                  nonDrawActions.Add(new Action(() =>
                  {
                     const float height = 512;
                     Debug.WriteLine("Generating High res Image for " + Path);
                     // The left channel's bytes are viewed as 16-bit samples without copying; only
                     // the left channel is drawn.
                     Span<byte> assSpan = FullAudioLeft;
                     Span<short> shortSpan = MemoryMarshal.Cast<byte, short>(assSpan);
                     var rt = new RenderTarget2D(gd, 4096, (int) height, false, SurfaceFormat.Dxt5SRgb, DepthFormat.Depth16,
                        1, RenderTargetUsage.PreserveContents);
                     gd.SetRenderTarget(rt);
                     gd.Clear(Color.Transparent);
                     var sb = new SpriteBatch(gd);
                     sb.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp,
                        DepthStencilState.None, RasterizerState.CullNone);
                     int h = (int) height;
                     // max_value starts at full scale and grows only for a sample of -32768, whose
                     // absolute value is 32768, so bar heights are relative to full scale rather
                     // than to the loop's own peak.
                     int max_value = 32767;
                     for (int i = 0; i < 4096; i++)
                     {
                        // Each of the 4096 columns averages the absolute values of its share of
                        // samples: with 88200 samples, column 0 covers samples 0 to 20 and column
                        // 1 covers samples 21 to 42.
                        int start = (int) ((shortSpan.Length / 4096f) * i);
                        int end = (int) ((shortSpan.Length / 4096f) * (i + 1));
                        int accumulate = 0;

                        for (int j = start; j < end; j++)
                        {
                           int input = shortSpan[j];
                           if (input < 0) input = -input;
                           int current = input;
                           accumulate += current;
                           if (current > max_value)
                           {
                              max_value = current;
                           }
                        }

                        int sample = accumulate / (end - start);

                        // percent is the bar height in pixels, doubled so that an average of half
                        // full scale fills the 512-pixel height; an average of 8192 gives 256
                        // pixels.
                        float percent = (sample / ((float) max_value)) * h * 2f;

                        // Silent columns still draw a one-pixel line.
                        if (percent < 1) percent = 1;

                        // Opacity runs from 0.75 for the thinnest bars up to 1.0 at full height;
                        // the 256-pixel bar in the example above gets 0.875.
                        float alpha = (percent / h / 4) + .75f;

                        // Bars are two pixels wide at one-pixel steps and centred on the vertical
                        // middle, so neighbouring bars overlap by one pixel.
                        sb.Draw(pixel, new Rectangle(i, (int) (h / 2f - percent / 2f), 2, (int) percent),
                           Color.White * alpha);
                     }

                     sb.End();
                     gd.SetRenderTarget(null);
                     HighResolutionWaveImage = rt;
                  }));
               }
            }
         }
      }

      /// <summary>
      /// One quarter of a loop's fitted audio, together with the settings it was built for, which
      /// GetSliceAsByteArray checks to decide whether the slice is still valid.
      /// </summary>
      public class Slice
      {
         public bool CachedTimeStretch;
         public int CachedBPM;
         public bool CachedFFT;

         public Texture2D SliceImage;

         public byte[] SliceSoundLeft;
         public byte[] SliceSoundRight;

         /// <summary>
         /// Same fallback as FullAudioStereo: a missing channel is replaced by the other, and null
         /// is returned when both are missing.
         /// </summary>
         public byte[] SliceSoundStereo
         {
            get
            {
               if (SliceSoundLeft == null && SliceSoundRight == null)
               {
                  return null;
               }

               return (SampleHelper.StereoCombine(SliceSoundLeft == null ? SliceSoundRight : SliceSoundLeft,
                  SliceSoundRight == null ? SliceSoundLeft : SliceSoundRight));
            }
         }

         /// <summary>
         /// Logs the calling member's name, which is filled in through CallerMemberName.
         /// </summary>
         public Slice([CallerMemberName] string cmm = "")
         {
            Debug.WriteLine(cmm + " creating new slice");
         }
      }


      /// <summary>
      /// Static, so every NGLoopModel of every storage instance shares one decode cache;
      /// LoadUnloadedLoops clears it before each reload pass.
      /// </summary>
      public static List<NGLoopModel.WrappedCacheItem> WrappedCache = new List<NGLoopModel.WrappedCacheItem>();

      /// <summary>
      /// Replaced as a whole by ProcessInstalledPacks; models obtained earlier keep their loaded
      /// audio but no longer appear in lookups.
      /// </summary>
      public List<ChannelTypeModel> ChannelTypes
      {
         get;
         set;
      }

      /// <summary>
      /// ChannelTypes stays null after construction, because nothing here loads packs.
      /// </summary>
      public NGPackStorage(Game1 game)
      {
      }

      /// <summary>
      /// Rescans installed packs, which rebuilds ChannelTypes when the account is authenticated.
      /// </summary>
      internal void ReSync(Game1 game)
      {
         UpdateInstalledPacks(game, true);
         UpdateInstalledLicenses(game, nameof(ReSync));
      }

      /// <summary>
      /// Derives a stable id from a product id by replacing its last six hex digits with the pack
      /// and loop numbers, three decimal digits each. Example: pack 7 and loop 12 end the id in
      /// 007012, and loop 0 is used for the pack's own id. Numbers above 999 make the string longer
      /// than a Guid allows, so Guid.Parse throws.
      /// </summary>
      public Guid GuidBuilder(Guid baseId, int pack, int loop)
      {
         string baseString = baseId.ToString();
         //remove last 6
         string rebuilt = baseString.Substring(0, baseString.Length - 6);
         string packString = PadInt(pack, 3);
         string loopString = PadInt(loop, 3);
         string rebuiltConcat = rebuilt + packString + loopString;
         return (Guid.Parse(rebuiltConcat));
      }

      /// <summary>
      /// Left-pads with zeros up to ln characters and never truncates: PadInt(5, 3) gives "005",
      /// while PadInt(1234, 3) stays "1234".
      /// </summary>
      public string PadInt(int i, int ln)
      {
         string o = i.ToString();
         while (o.Length < ln)
         {
            o = "0" + o;
         }

         return (o);
      }

      /// <summary>
      /// Static guard, so a SyncPacks call from any instance does nothing while another sync is
      /// running.
      /// </summary>
      public static bool Syncing = false;

      /// <summary>
      /// Lists the .toc files directly inside the configured pack folder, creating the folder if it
      /// is missing. File names follow Name__Id.toc: "My_Pack__" followed by a Guid gives the Name
      /// "My Pack" and that Guid as Id. A name without "__", or with an id that does not parse,
      /// throws and aborts the whole scan.
      /// </summary>
      public List<InstalledPackDetails> GetInstalledPacks(Game1 game)
      {
         List<InstalledPackDetails> packs = new List<InstalledPackDetails>();
         string path = game.Settings.PackLocation;
         if (!Directory.Exists(path))
         {
            Directory.CreateDirectory(path);
         }

         string[] dirs = Directory.GetFiles(path, "*.toc");
         foreach (string s in dirs)
         {
            Debug.WriteLine(s);
            InstalledPackDetails deets = new InstalledPackDetails();
            deets.FullPath = s;
            // The file name is the text after the last backslash, and trimmedName drops the four
            // characters of ".toc".
            deets.FileName = s.Split('\\').Last();
            string trimmedName = deets.FileName.Substring(0, deets.FileName.Length - 4);

            if (File.Exists(s.Replace(".toc", ".csm")))
            {
               deets.Checksum = File.ReadAllText(s.Replace(".toc", ".csm"));
            }

            int designator = trimmedName.IndexOf("__");
            deets.Name = trimmedName.Substring(0, designator).Replace("_", " ");
            string id = trimmedName.Substring(designator + 2, trimmedName.Length - designator - 2);
            deets.Id = Guid.Parse(id);

            packs.Add(deets);
         }

         return (packs);
      }

      public void UpdateInstalledPacks(Game1 game, bool checkLicenses = true)
      {
         SyncPacks(game);
      }

      /// <summary>
      /// Declared async but contains no await, so it runs to completion on the caller's thread.
      /// Without authentication, or while another sync runs, it returns without changes. A pack
      /// counts as licensed when its parsed id equals the id of a licensed product of type
      /// LoopPack; unlicensed packs stay in InstalledPacks but are skipped by
      /// ProcessInstalledPacks.
      /// </summary>
      public async void SyncPacks(Game1 game)
      {
         if (!Syncing)
         {
            if (game.ValleVio.Authenticated)
            {
               Syncing = true;
               //Sync general product data.
               List<NGProduct> licensed = game.ValleVio.GetLicensedSamplePacks(game.ValleVio.AccessToken);


               //Sync isntalled packs in TOC format.
               this.InstalledPacks = GetInstalledPacks(game);
               foreach (NGProduct p in licensed.Where(x => x.ProductType == ProductType.LoopPack))
               {
                  InstalledPackDetails pk = InstalledPacks.FirstOrDefault(x => x.Id == p.Id);
                  if (pk != null)
                  {
                     pk.IsCorrectlyLicensed = true;
                  }
               }

               ProcessInstalledPacks(game);
               Syncing = false;
            }
         }
      }

      public async void UpdateInstalledLicenses(Game1 game, [CallerMemberName] string cmm = "")
      {
      }

      /// <summary>
      /// Rebuilds ChannelTypes from the licensed installed packs: each top-level folder becomes a
      /// channel type, each folder inside it a pack, and each supported audio file a loop. A first
      /// pass only counts channel folders so the progress bar has a maximum. Finally a Master entry
      /// with no packs is appended and AllLoaded is set.
      /// </summary>
      private void ProcessInstalledPacks(Game1 game, [CallerMemberName] string cmm = "")
      {
         Debug.WriteLine($"Process installed packs: {cmm}");
         int count = 0;
         foreach (InstalledPackDetails deets in InstalledPacks.Where(x => x.IsCorrectlyLicensed))
         {
            List<string> folders = SelbevexPackFormatFileSystem.GetFolders(deets.FullPath);
            foreach (string folder in folders)
            {
               count++;
            }
         }

         ChannelTypes = new List<ChannelTypeModel>();

         int progress = 0;

         using (ProgressManager.ProgressInstance progressInstance = new ProgressManager.ProgressInstance
            { Text = "Processing Packs", MaxValue = count })
         {
            foreach (InstalledPackDetails deets in InstalledPacks.Where(x => x.IsCorrectlyLicensed))
            {
               List<string> folders = SelbevexPackFormatFileSystem.GetFolders(deets.FullPath);
               // Colours are picked by the channel suffix below; any other suffix gets white.
               Color[] presetPackColors = new Color[]
               {
                  new Color(104, 209, 105),
                  new Color(205, 199, 101),
                  new Color(99, 131, 209),
                  new Color(166, 73, 91),
                  new Color(133, 133, 133),
                  new Color(88, 65, 85)
               };
               string localPackSettingsPath = game.Settings.PackLocation;
               // Textures are keyed by author name with spaces removed, plus a _mini suffix for
               // small images, so packs by the same author within one installed pack load each
               // image once; the dictionary is recreated for each installed pack.
               Dictionary<string, Texture2D> stuff = new Dictionary<string, Texture2D>();
               int cnt = 0;
               foreach (string folder in folders)
               {
                  cnt++;
                  progress++;
                  progressInstance.CurrentValue = progress;

                  progressInstance.SubText =
                     $"{deets.Name} / {folder.Replace('\\', '/').Split('/').Last()}";
                  string path = deets.FullPath + "\\" + folder;
                  ChannelTypeModel m = new ChannelTypeModel();
                  m.PackName = deets.Name;
                  m.ProductId = deets.Id;
                  m.Name = path.Split('\\').Last();
                  // The channel type is the text after the last underscore of the path,
                  // lowercased: a folder ending in _Bass gives "bass" and the third preset colour.
                  String f = path.Split('_').Last().ToLower();
                  m.ChannelType = f;
                  m.PrettyNameName = deets.Name + " / " + f;
                  switch (f)
                  {
                     case "breaks":
                        m.Color = presetPackColors[0];
                        break;
                     case "lead":
                        m.Color = presetPackColors[1];
                        break;
                     case "bass":
                        m.Color = presetPackColors[2];
                        break;
                     case "atmos":
                        m.Color = presetPackColors[3];
                        break;
                     case "vocals":
                        m.Color = presetPackColors[4];
                        break;
                     case "sfx":
                        m.Color = presetPackColors[5];
                        break;
                     default:
                        m.Color = Color.White;
                        break;
                  }


                  var packs = SelbevexPackFormatFileSystem.GetFolders(path).ToList();
                  foreach (string pack in packs)
                  {
                     using (new BenchMark("Processing pack", "ProcessInstalledPacks"))
                     {
                        string fullPath = deets.FullPath + "\\" + pack;
                        var tmp = fullPath.Replace("/", "\\").Split('\\').Last();
                        // Pack folder names begin with a number before the first underscore, which
                        // becomes the pack number in the id; a non-numeric prefix throws from
                        // int.Parse and aborts processing. Example: "3_Deep-Cuts~Artist-Name"
                        // gives pack 3, tmp "Deep Cuts~Artist Name", name "Deep Cuts" and author
                        // "Artist Name". Without a tilde, both name and author are the whole text.
                        int packID = int.Parse(tmp.Replace("\\", "").Replace("/", "").Split('_').First());
                        string[] stringSep = tmp.Split("_".ToCharArray());
                        tmp = tmp.Substring(stringSep[0].Length + 1).Replace("-", " ");
                        string packName = tmp.Split('~').First();
                        string packAuthor = tmp.Split('~').Last();
                        string packHeritage = stringSep[0];
                        NGPackModel pm = new NGPackModel()
                        {
                           Name = packName.Replace("_", " "), NameWithControlChars = packName,
                           Author = packAuthor,
                           PackId = GuidBuilder(deets.Id, packID, 0)
                        };
                        List<string> loopNames = null;

                        using (new BenchMark("Pack tokenize", "ProcessInstalledPacks"))
                        {
                           using (new BenchMark("loopnames", "ProcessInstalledPacks"))
                           {
                              // When both name lists exist, the "(1)" copy is read second and
                              // wins. Each line is matched to a loop by its position among the
                              // sorted audio files.
                              if (SelbevexPackFormatFileSystem.FileExists(fullPath + @"\loopNames.txt"))
                              {
                                 loopNames =
                                    SelbevexPackFormatFileSystem.ReadAllLines(fullPath + @"\loopNames.txt");
                              }

                              if (SelbevexPackFormatFileSystem.FileExists(fullPath + @"\loopNames (1).txt"))
                              {
                                 loopNames =
                                    SelbevexPackFormatFileSystem.ReadAllLines(fullPath + @"\loopNames (1).txt");
                              }
                           }

                           using (new BenchMark("pack image", "ProcessInstalledPacks"))
                           {
                              if (SelbevexPackFormatFileSystem.FileExists(fullPath + @"\packImage.png"))
                              {
                                 pm.PackImage = Texture2D.FromStream(game.GraphicsDevice,
                                    SelbevexPackFormatFileSystem.GetStream(fullPath + @"\packImage.png"));
                              }
                           }

                           using (new BenchMark("artist image", "ProcessInstalledPacks"))
                           {
                              string authorName = packAuthor.Replace(" ", "");
                              if (stuff.ContainsKey(authorName))
                              {
                                 pm.ArtistImage = stuff[authorName];
                              }
                              else
                              {
                                 // Artist images are looked up first under c\artistInfo, relative
                                 // to the working directory, and then as artist.png inside the
                                 // pack.
                                 if (SelbevexPackFormatFileSystem.FileExists(@"c\artistInfo\" + authorName + @".png")
                                 )
                                 {
                                    pm.ArtistImage = Texture2D.FromStream(game.GraphicsDevice,
                                       File.OpenRead(@"c\artistInfo\" + authorName + @".png"));
                                    stuff.Add(authorName, pm.ArtistImage);
                                 }
                                 else if (SelbevexPackFormatFileSystem.FileExists(fullPath + @"\artist.png"))
                                 {
                                    pm.ArtistImage = Texture2D.FromStream(game.GraphicsDevice,
                                       SelbevexPackFormatFileSystem.GetStream(fullPath + @"\artist.png"));
                                    stuff.Add(authorName, pm.ArtistImage);
                                 }
                              }
                           }

                           using (new BenchMark("mini artist image", "ProcessInstalledPacks"))
                           {
                              string anim = packAuthor.Replace(" ", "");
                              if (stuff.ContainsKey(anim + "_mini"))
                              {
                                 pm.ArtistImageMini = stuff[anim + "_mini"];
                              }
                              else
                              {
                                 if (SelbevexPackFormatFileSystem.FileExists(@"c\artistInfo\" + anim + @"_mini.png")
                                 )
                                 {
                                    pm.ArtistImageMini = Texture2D.FromStream(game.GraphicsDevice,
                                       File.OpenRead(@"c\artistInfo\" + anim + @"_mini.png"));
                                    stuff.Add(anim + "_mini", pm.ArtistImageMini);
                                 }
                                 else if (SelbevexPackFormatFileSystem.FileExists(fullPath + @"\artist_mini.png"))
                                 {
                                    pm.ArtistImageMini = Texture2D.FromStream(game.GraphicsDevice,
                                       SelbevexPackFormatFileSystem.GetStream(fullPath + @"\artist_mini.png"));
                                    stuff.Add(anim + "_mini", pm.ArtistImageMini);
                                 }
                              }
                           }
                        }

                        // Files are filtered by supported extension and sorted by name, so that a
                        // loop's position i lines up with loopNames and serves as its fallback
                        // number; i counts only files that pass the extension check.
                        var loopsWithAudio =
                           (SelbevexPackFormatFileSystem.GetFiles(fullPath).Where(
                              AudioDecoderManager.IsSupportedExtension));
                        int i = 0;
                        foreach (var loop in loopsWithAudio.OrderBy(o => o))
                        {
                           using (new BenchMark("Processing loop", "ProcessInstalledPacks"))
                           {
                              string ext = loop.Split('.').Last();
                              if (AudioDecoderManager.IsSupportedExtension(ext))
                              {
                                 // Sidecar name file: for "x.wav" the path becomes "x.inf", by
                                 // keeping the dot and appending "inf" in place of the extension.
                                 string loopPath = deets.FullPath + "/" + loop.Substring(0, loop.Length - ext.Length) + "inf";
                                 string loopName = loop.Replace('/', '\\').Split('\\').Last();
                                 if (loop.Contains("lized"))
                                 {
                                    Debug.WriteLine("hello!");
                                 }

                                 // Naming order: the .inf file's text; otherwise the line at this
                                 // position in loopNames; otherwise the file name. In the last two
                                 // cases .wav, .wv and underscores are removed, and a name shorter
                                 // than three characters is prefixed with the pack name.
                                 if (SelbevexPackFormatFileSystem.FileExists(loopPath))
                                 {
                                    loopName = SelbevexPackFormatFileSystem.GetString(loopPath);
                                 }
                                 else
                                 {
                                    if (loopNames != null)
                                    {
                                       if (i < loopNames.Count)
                                       {
                                          loopName = loopNames[i];
                                       }
                                    }

                                    loopName = loopName.Replace(".wav", "").Replace(".wv", "").Replace("_", " ");
                                    if (loopName.Length < 3)
                                    {
                                       loopName = tmp.Split('~').First() + " " + loopName;
                                    }
                                 }


                                 // fileBaseName is the file name up to its first dot and after its
                                 // last dash. Example: "05_Deep_Groove~Artist.wav" gives base
                                 // "05_Deep_Groove~Artist" and author "Artist", and once the
                                 // number is parsed, id 5 and name "Deep Groove". Without a tilde,
                                 // the pack author is used.
                                 string fileBaseName = loop.Replace("\\", "/").Split('/').Last().Split('.').First()
                                    .Split('-').Last();
                                 string fileAuthor = fileBaseName.Split('~').Last();
                                 if (fileAuthor == null || fileAuthor == fileBaseName)
                                 {
                                    fileAuthor = packAuthor;
                                 }

                                 string loopFileName = fileBaseName.Split('~').First();

                                 // A leading number before the first underscore becomes the loop
                                 // number in the id; otherwise the sorted position i is used, so
                                 // adding a file can shift the ids of unnumbered loops that sort
                                 // after it.
                                 int fileID = i;
                                 if (int.TryParse(fileBaseName.Split('_').First(), out int parsedID))
                                 {
                                    fileID = parsedID;
                                    loopFileName = loopFileName.Substring(loopFileName.IndexOf('_') + 1);
                                 }

                                 // Strips a further prefix of the two-digit padded id followed by
                                 // two underscores, if the remaining name starts with one.
                                 string tess = PadInt(fileID, 2) + "_";
                                 if (loopFileName.StartsWith(tess + "_"))
                                 {
                                    loopFileName = loopFileName.Substring(tess.Length + 1);
                                 }

                                    loopFileName = loopFileName.Replace("_", " ");
                                 // The name from the .inf file or from loopNames replaces the
                                 // file-derived name only when the pack has a loopNames file.
                                 if (loopNames != null)
                                 {
                                    if (!string.IsNullOrWhiteSpace(loopName))
                                    {
                                       loopFileName = loopName;
                                    }
                                 }

                                 // Loop ids combine the product id, pack number and loop number,
                                 // so they stay the same across rescans as long as folder and file
                                 // numbering does; song blocks refer to loops by these ids, and
                                 // GetLoop finds them again from them.
                                 pm.Loops.Add(new NGLoopModel()
                                 {
                                    Name = loopFileName, Author = fileAuthor, PackName = packName.Replace("_", " "),
                                    Path = deets.FullPath + loop,
                                    Id = GuidBuilder(deets.Id, packID, fileID)
                                 });
                                 i += 1;
                              }
                           }
                        }

                        m.Packs.Add(pm);
                     }
                  }

                  ChannelTypes.Add(m);
               }
            }
         }

         // The Master entry has no packs, so GetLoop on a channel whose format is Master returns
         // null whenever a pack id is given.
         ChannelTypes.Add(new ChannelTypeModel()
         {
            Name = "Master", PrettyNameName = "Master", Color = Color.White
         });

         // Set only after all processing finishes; an exception above leaves it unset.
         game.AllLoaded = true;
      }
   }
}
