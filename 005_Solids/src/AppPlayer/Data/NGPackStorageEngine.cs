/*
 * Keeps processed per-loop audio in a shared dictionary keyed by the loop's BetterId, and builds
 * waveform textures and vertex data from that audio. GetCacheItem looks up WrappedCache, and it
 * disposes and rebuilds an entry whose stored song settings no longer match. WrappedDecodeFile
 * decodes, boosts, normalizes and fits each channel to a length derived from the song BPM. The
 * slice accessors and waveform builders treat each channel as four equal slices. Textures are
 * drawn by delegates queued onto a non-draw action list, and background jobs are throttled through
 * AmBGLoading and LastBgLoad.
 */
using selbevex.AudioDecoder;
using selbevex.Helpers;
using selbevex.Helpers.CSharpWavPack;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static selbevex.NGPackStorage;

namespace selbevex
{
	public static class NGPackStorageEngine
	{
		/// <summary>
		/// Minimum gap in milliseconds between background waveform jobs started by GetWaveForm and
		/// GetWaveFormPoints.
		/// </summary>
		private static int loadingDelay = 200;
		/// <summary>
		/// Blocks new background jobs while set; GetWaveFormPoints sets it before starting a task,
		/// and both task bodies clear it when they finish.
		/// </summary>
		public static bool AmBGLoading = false;
		public static DateTime LastBgLoad = DateTime.MinValue;

		/// <summary>
		/// An entry is stale when it is disposed or when its id, stretch flag, BPM, stretch
		/// algorithm name or normalize flag differs from the song. With loadIfMissing false, a
		/// stale entry is removed and null is returned. Decoding runs outside the lock, so two
		/// callers may both decode, and WrappedDecodeFile only adds the item whose key is not yet
		/// present.
		/// </summary>
		public static WrappedCacheItem GetCacheItem(this SongData song, NGLoopModel loopModel, bool loadIfMissing = true)
		{
			if(loopModel == null)
			{
				return null;
			}

			// Captured before any decoding, so LastAccessed reflects when the call started.
			DateTime LastChecked = DateTime.Now;
			WrappedCacheItem itemInCache;
			bool isCached;
			lock (WrappedCache) isCached = WrappedCache.TryGetValue(loopModel.BetterId, out itemInCache);
			if (isCached)
			{
				if (itemInCache.IsDisposed
				 || itemInCache.LoopGuid != loopModel.BetterId
				 || itemInCache.TimeStretch != song.TimeStretch
				 || itemInCache.BPM != song.BPM
				 || itemInCache.TimeStretchAlgo != song.PitchEngineName
				 || itemInCache.Normalize != song.Normalize)
				{
					// Disposing clears the sample buffers, so any other holder of this item will
					// throw on its accessors afterwards.
					itemInCache.Dispose();
					lock (WrappedCache) WrappedCache.Remove(loopModel.BetterId);
					if (loadIfMissing)
					{
						WrappedDecodeFile(song, loopModel);
					}
				}
			}
			else
			{
				if (loadIfMissing)
				{
					WrappedDecodeFile(song, loopModel);
				}
			}

			WrappedCacheItem returnHere;
			bool isFound;
			// The second lookup finds the item WrappedDecodeFile just added, or one another thread
			// inserted in the meantime.
			lock (WrappedCache) isFound = WrappedCache.TryGetValue(loopModel.BetterId, out returnHere);
			if (isFound)
			{
				if (returnHere != null)
					returnHere.LastAccessed = LastChecked;
				return returnHere;
			}

			return null;
		}

		/// <summary>
		/// Only the textures are dropped and the audio stays cached, so the next GetWaveForm call
		/// sees a null source and schedules a redraw.
		/// </summary>
		public static void ClearAllWaveformImages(this SongData song)
		{
			lock (WrappedCache)
			foreach (var ci in WrappedCache.Values)
			{
				if (!ci.IsDisposed && ci.WaveFormSource != null)
				{
					ci.WaveFormSource.Dispose();
					ci.WaveFormSource = null;
				}
			}
		}

		/// <summary>
		/// Joins the same fields that GetCacheItem compares to detect a stale entry.
		/// </summary>
		public static string CacheKey(WrappedCacheItem item)
		{
			return item.LoopGuid.ToString() + item.TimeStretch.ToString() + item.BPM.ToString() + item.TimeStretchAlgo + item.Normalize.ToString();
		}

		public static short[] GetCachedLoopAsShortArray(this SongData song, NGLoopModel loopModel, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
		{
			return SampleHelper.ByteConverter.ShortArrayFromByteArray(GetCachedLoop(song, loopModel, channelRequired));
		}

		public static short[] GetCachedSliceAsShortArray(this SongData song, NGLoopModel loopModel, int slice, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
		{
			return SampleHelper.ByteConverter.ShortArrayFromByteArray(GetCachedSlice(song, loopModel, slice, channelRequired));
		}

		/// <summary>
		/// Returns a copy of one quarter of the chosen channel. For example, a 64000-byte buffer
		/// gives 16000-byte slices, and slice 2 copies bytes 32000 to 47999. A slice outside 0 to 3
		/// makes BlockCopy throw.
		/// </summary>
		public static byte[] GetCachedSlice(this SongData song, NGLoopModel loopModel, int slice, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
		{
			var ci = GetCacheItem(song, loopModel, loadIfMissing: true);
			if (ci == null)
			{
				return null;
			}

			// Left is the default for every ChannelRequired value other than Right and Stereo.
			byte[] audio = ci.Left;
			if (channelRequired == NGLoopModel.ChannelRequired.Right) audio = ci.Right;
			if (channelRequired == NGLoopModel.ChannelRequired.Stereo) audio = ci.Stereo;

			var sliceOfInt = audio.Length / 4;
			byte[] returnData = new byte[sliceOfInt];
			Buffer.BlockCopy(audio, slice * sliceOfInt, returnData, 0, sliceOfInt);

			return returnData;
		}

		/// <summary>
		/// For Left and Right this returns the cached array itself, so writing into it changes the
		/// cache. Stereo is built by StereoCombine on each call.
		/// </summary>
		public static byte[] GetCachedLoop(this SongData song, NGLoopModel loopModel, NGLoopModel.ChannelRequired channelRequired = NGLoopModel.ChannelRequired.Stereo)
		{
			var ci = GetCacheItem(song, loopModel, loadIfMissing: true);
			if ( ci == null)
			{
				return null;
			}

			byte[] audio = ci.Left;
			if (channelRequired == NGLoopModel.ChannelRequired.Right) audio = ci.Right;
			if (channelRequired == NGLoopModel.ChannelRequired.Stereo) audio = ci.Stereo;

			return audio;
		}

		/// <summary>
		/// Returns the current texture at once, which may be null or outdated. It schedules a
		/// rebuild when the texture is missing, has another size, or was made under another
		/// pronounced-peaks setting. Height is compared halved because RequestImageGeneration
		/// creates a target height/2 tall.
		/// </summary>
		public static Texture2D GetWaveForm(this SongData song, NGLoopModel loopModel, int width, int height, bool createIfMissing = true)
		{
			var game = SelbevexCoreGame.GameShortCut;
			var item = song.GetCacheItem(loopModel, loadIfMissing: false);
			// The caps apply before the comparison, so a request 300 high is compared against a
			// stored height of 128.
			width = Math.Min(width, 4096);
			height = Math.Min(height, 256);

			if (createIfMissing && ((item?.WaveFormSource == null
				|| item.WaveFormSource.Width != width
				|| item.WaveFormSource.Height != height / 2) || (item.PointsArePronounced != SelbevexCoreGame.GameShortCut.UserSettings.PronouncedPeaks)))
			{
				// A job starts only when none is marked running and more than loadingDelay
				// milliseconds have passed since the last start.
				if (!AmBGLoading && (DateTime.Now - LastBgLoad).TotalMilliseconds > loadingDelay)
				{
					LastBgLoad = DateTime.Now;
					Task.Factory.StartNew(() =>
					{
						// When the item was not yet loaded, the decode runs on the background task
						// rather than on the caller's thread.
						if (item == null)
						{
							item = GetCacheItem(song, loopModel, loadIfMissing: true);
						}
						// This only queues the drawing; the texture appears on the item after the
						// queued action runs.
						song.RequestImageGeneration(loopModel, game.GraphicsDevice, ref game.NGPackStorage.NonDrawActions, game.pixel, width, height);

						AmBGLoading = false;
					}, TaskCreationOptions.LongRunning);
				}
			}

			return item?.WaveFormSource;
		}

		/// <summary>
		/// Returns the stored vertex data for the slice, possibly outdated, and starts a background
		/// rebuild through RequestWaveFormData when the data is missing or its color or width
		/// differs.
		/// </summary>
		public static WrappedCacheItem.WaveFormDataSlice GetWaveFormPoints(this SongData song, NGLoopModel loopModel, Rectangle screenPos, int slice, Color color, bool createIfMissing = true)
		{
			int height = screenPos.Height;
			int width = screenPos.Width;
			var game = SelbevexCoreGame.GameShortCut;

			var item = song.GetCacheItem(loopModel, loadIfMissing: false);
			height = Math.Min(height, 256);
			if (createIfMissing && (
				!(item?.WaveFormData != null
				&& item.WaveFormData.Length > slice
				&& item.WaveFormData[slice] != null
				&& item.WaveFormData[slice].Color == color)
				|| item.WaveFormData[slice].Width != width))
			{
				// Unlike GetWaveForm, the delay is skipped when the item is already loaded.
				if (!AmBGLoading && ((DateTime.Now - LastBgLoad).TotalMilliseconds > loadingDelay || item != null))
				{
					LastBgLoad = DateTime.Now;
					AmBGLoading = true;
					Task.Factory.StartNew(() =>
					{
						if (item == null)
						{
							item = GetCacheItem(song, loopModel, loadIfMissing: true);
						}

						song.RequestWaveFormData(loopModel, screenPos, color, slice);

						AmBGLoading = false;
					}, TaskCreationOptions.LongRunning);
				}
			}

			// WaveFormData has four entries, so any other slice index throws here.
			return item?.WaveFormData?[slice];
		}

		/// <summary>
		/// All reads and writes of the cache in this class lock on the dictionary itself.
		/// </summary>
		public static Dictionary<Guid, WrappedCacheItem> WrappedCache = new Dictionary<Guid, WrappedCacheItem>();

		/// <summary>
		/// Holds one loop's processed 16-bit channel buffers, the texture and per-slice vertex data
		/// derived from them, and the song settings they were built for.
		/// </summary>
		public class WrappedCacheItem : IDisposable
		{
			byte[] fullAudioLeft;
			byte[] fullAudioRight;
			Texture2D highResImage;
			/// <summary>
			/// Four entries, matching the four slices that the slice helpers cut from each channel.
			/// </summary>
			public WaveFormDataSlice[] WaveFormData { get; set; } = new WaveFormDataSlice[4];
			public bool IsDisposed;
			public bool PointsArePronounced { get; set; }
			public class WaveFormDataSlice
			{
				public int SegmentedRenderPointer = 0;
				public int Slice { get; set; }
				public int Width { get; set; }
				public VertexPositionColor[] Data { get; set; }
				public Color Color { get; set; }
				public bool IsTriangles { get; set; }
				public bool FullyRendered { get; set; }
				public bool Accurate { get; set; }
				public bool VolumeBasedBrightness { get; set; }
				public bool PointsArePronounced { get; set; }
			}

			/// <summary>
			/// Returns early when already disposed. It zeroes both buffers before dropping them and
			/// disposes the texture. WaveFormData is left as it is.
			/// </summary>
			private void KillMe()
			{
				if (IsDisposed)
					return;

				Array.Clear(fullAudioLeft, 0, fullAudioLeft.Length);
				Array.Clear(fullAudioRight, 0, fullAudioRight.Length);

				fullAudioLeft = null;
				fullAudioRight = null;

				highResImage?.Dispose();
				highResImage = null;

				IsDisposed = true;
			}
			public Guid OldLoopGuid { get; set; }
			public Guid LoopGuid { get; set; }
			public int BPM { get; set; }
			public bool TimeStretch { get; set; }
			public string TimeStretchAlgo { get; set; }
			/// <summary>
			/// After disposal each read or write throws; before that, each access refreshes
			/// LastAccessed.
			/// </summary>
			public byte[] Left
			{
				get
				{
					if (IsDisposed) throw new ObjectDisposedException(GetType().ToString()); LastAccessed = DateTime.Now; return fullAudioLeft;
				}
				set { if (IsDisposed) throw new ObjectDisposedException(GetType().ToString()); LastAccessed = DateTime.Now; fullAudioLeft = value; }
			}
			public byte[] Right
			{
				get
				{
					if (IsDisposed) throw new ObjectDisposedException(GetType().ToString()); LastAccessed = DateTime.Now; return fullAudioRight;
				}
				set { if (IsDisposed) throw new ObjectDisposedException(GetType().ToString()); LastAccessed = DateTime.Now; fullAudioRight = value; }
			}
			/// <summary>
			/// When one channel is missing, the other is used for both sides, so the result is null
			/// only when both channels are null.
			/// </summary>
			public byte[] Stereo
			{
				get
				{
					if (IsDisposed) throw new ObjectDisposedException(GetType().ToString());
					if (Left == null && Right == null)
					{
						return null;
					}

					return SampleHelper.StereoCombine(Left ?? Right, Right ?? Left);
				}
			}
			internal Texture2D WaveFormSource
			{
				get
				{
					if (IsDisposed) throw new ObjectDisposedException(GetType().ToString()); LastAccessed = DateTime.Now; return highResImage;
				}
				set { if (IsDisposed) throw new ObjectDisposedException(GetType().ToString()); LastAccessed = DateTime.Now; highResImage = value; }
			}

			public bool Normalize { get; set; }

			public DateTime LastAccessed { get; set; }
			/// <summary>
			/// Stops the first RequestWaveFormData overload from starting a second build on the
			/// same item while one is in progress; it is not guarded by a lock.
			/// </summary>
			public bool AmLoadingAThing { get; set; }

			public void Dispose()
			{
				KillMe();
			}

		}

		/// <summary>
		/// Decodes the file into left and right byte buffers, applies volume boost and optional
		/// peak normalization, then resizes each channel to the target length. It returns the new
		/// item even when the cache already held one for this key.
		/// </summary>
		public static WrappedCacheItem WrappedDecodeFile(this SongData song, NGLoopModel loopModel)
		{
			Guid key = loopModel.BetterId;
			// An empty id cannot serve as a cache key, so nothing is decoded.
			if (key == Guid.Empty)
			{
				return null;
			}

			float volume = 0.65f;
			// The normalization target peak: 32767 × 0.65 truncates to 21298.
			int clamp = (int)(short.MaxValue * volume);

			// For example, if BpmToSamples returns 44100, requestedSamples is 88200 and
			// requestedBytes is 352800. Each channel then targets requestedBytes / 2 = 176400
			// shorts.
			int requestedSamples = MathHelpers.BpmToSamples(song.BPM) * 2;
			int requestedBytes = requestedSamples * sizeof(short) * 2;

			//don't clear this, as its CACHED, so stuff depends on this!
			(byte[] left, byte[] right) = AudioDecoderManager.DecodeFile(loopModel.Path);
			// Recorded before any trimming or stretching, so it reflects the decoded file's
			// length.
			loopModel.NativeBPM = MathHelpers.SamplesToBpm(left.Length * 2, 1);

			int length = left.Length;

			// For paths with either marker, the length becomes eight times BpmToSamples(98) bytes,
			// and the copies below read that many bytes from the decoded buffers.
			if (loopModel.Path.Contains("2.0_Edition__") || loopModel.Path.Contains("hamster_Edit"))
			{
				length = MathHelpers.BpmToSamples(98) * 8;
			}

			// length is in bytes at this point, so half of it is the number of 16-bit samples.
			short[] shortsLeft = new short[length / 2];
			short[] shortsRight = new short[length / 2];

			Buffer.BlockCopy(left, 0, shortsLeft, 0, length);
			Buffer.BlockCopy(right, 0, shortsRight, 0, length);

			// Each sample is multiplied and clamped to the short range; with a boost of 2, a
			// sample of 20000 becomes 40000 and clamps to 32767.
			if (loopModel.VolumeBoost != 1f)
			{
				for (int i = 0; i < (length / 2); i++)
				{
					shortsLeft[i] = (short)MathHelper.Clamp(shortsLeft[i] * loopModel.VolumeBoost, short.MinValue, short.MaxValue);
					shortsRight[i] = (short)MathHelper.Clamp(shortsRight[i] * loopModel.VolumeBoost, short.MinValue, short.MaxValue);
				}
			}

			float normalizationFactor = 1f;
			// From here on, length counts shorts rather than bytes.
			length /= 2;

			if (song.Normalize)
			{
				// The peak is the largest absolute value across both channels, and every sample is
				// divided by peak/21298. A peak of 30000 gives a factor near 1.409 and brings the
				// peak down to about 21298, while quieter loops are raised.
				int lMaxPositive = shortsLeft.Max();
				int rMaxPositive = shortsRight.Max();
				int lMaxNegative = shortsLeft.Min();
				int rMaxNegative = shortsRight.Min();
				int lMax = MathHelper.Max(lMaxPositive, Math.Abs(lMaxNegative));
				int rMax = MathHelper.Max(rMaxPositive, Math.Abs(rMaxNegative));
				int masterMax = MathHelper.Max(lMax, rMax);
				normalizationFactor = masterMax / (float)clamp;

				for (int i = 0; i < length; i++)
				{
					shortsLeft[i] = (short)(shortsLeft[i] / normalizationFactor);
					shortsRight[i] = (short)(shortsRight[i] / normalizationFactor);
				}
			}

			byte[] resultLeft;
			byte[] resultRight;
			// When the sample count already equals the target, the else branch copies it straight.
			if (shortsLeft.Length != requestedBytes / 2)
			{
				short[] arrayL = null;
				short[] arrayR = null;
				if (song.TimeStretch)
				{
					// With time stretching on, fitting happens only when the target-to-current
					// ratio differs from 1.
					float direction = (requestedBytes / 2f) / (length);
					if (direction != 1f)
					{
						arrayL = SampleHelper.GetFitedDataNew(shortsLeft, requestedBytes / 2);
						arrayR = SampleHelper.GetFitedDataNew(shortsRight, requestedBytes / 2);
					}
				}
				else
				{
					// Without time stretching, SimpleStretch resizes each channel to the target
					// count.
					arrayL = SampleHelper.SimpleStretch(shortsLeft, requestedBytes / 2);
					arrayR = SampleHelper.SimpleStretch(shortsRight, requestedBytes / 2);
				}

				resultLeft = new byte[arrayL.Length * 2];
				resultRight = new byte[arrayR.Length * 2];
				Buffer.BlockCopy(arrayL, 0, resultLeft, 0, arrayL.Length * 2);
				Buffer.BlockCopy(arrayR, 0, resultRight, 0, arrayR.Length * 2);
			}
			else
			{
				// The sizes match exactly here, because shortsLeft.Length * 2 equals
				// requestedBytes.
				resultLeft = new byte[requestedBytes];
				resultRight = new byte[requestedBytes];
				Buffer.BlockCopy(shortsLeft, 0, resultLeft, 0, shortsLeft.Length * 2);
				Buffer.BlockCopy(shortsRight, 0, resultRight, 0, shortsLeft.Length * 2);
			}

			// The song settings are copied so GetCacheItem can later detect a change; OldLoopGuid
			// keeps the loop model's Id.
			WrappedCacheItem result = new WrappedCacheItem()
			{
				BPM = song.BPM,
				TimeStretchAlgo = song.PitchEngineName,
				TimeStretch = song.TimeStretch,
				Left = resultLeft,
				Right = resultRight,
				LastAccessed = DateTime.Now,
				Normalize = song.Normalize,
				LoopGuid = key,
				OldLoopGuid = loopModel.Id
			};

			// When the key is already present, this item is returned but not cached or disposed,
			// and exceptions from Add are swallowed.
			try
			{
				lock (WrappedCache)
				if (!WrappedCache.ContainsKey(key))
				{
					WrappedCache.Add(key, result);
				}
			}
			catch { }

			return result;
		}

		/// <summary>
		/// Always decodes anew, even when the loop is already cached.
		/// </summary>
		public static (byte[] left, byte[] right) WrappedDecodeFileJustData(this SongData song, NGLoopModel loopModel)
		{
			var result = song.WrappedDecodeFile(loopModel);
			return (result.Left, result.Right);
		}

		/// <summary>
		/// Builds vertices from one quarter of the left channel. It returns null when there is no
		/// item, when another build on the item is running, or when stored data already matches on
		/// data, color and width. A wide view gets one amplitude point per 4-pixel step. A narrower
		/// view gets a top and bottom vertex pair per step from the peak amplitude, marked
		/// IsTriangles.
		/// </summary>
		public static WrappedCacheItem.WaveFormDataSlice RequestWaveFormData(this SongData song, NGLoopModel loopModel
			, Rectangle screenPos, Color color, int slice, bool createIfMissing = true, bool keep = true)
		{
			DateTime dt = DateTime.Now;
			int width = screenPos.Width;

			int scale = 4;
			WrappedCacheItem ci = song.GetCacheItem(loopModel, createIfMissing);
			if (ci == null)
			{
				return null;
			}

			// When the view is wider than the visible right edge, the result is returned but not
			// stored.
			if (SelbevexCoreGame.GameShortCut.rightEdge < width)
			{
				keep = false;
			}

			if (
				(ci.WaveFormData[slice]?.Data == null
				||  ci.WaveFormData[slice]?.Color != color
				|| ci.WaveFormData[slice]?.Width != width)
				&& !ci.AmLoadingAThing)
			{
				ci.AmLoadingAThing = true;
				var sliceDataSpan = new Span<byte>(ci.Left);
				var cleanSpan = MemoryMarshal.Cast<byte, short>(sliceDataSpan);
				// For example, 88200 shorts give slices of 22050, and slice 1 starts at index
				// 22050.
				var cleanSpanSlice = cleanSpan.Slice((cleanSpan.Length / 4) * slice, (cleanSpan.Length / 4));

				// With 22050 samples the threshold is 1378, so a width of 1400 takes the
				// single-point branch.
				bool tooLarge = width >= cleanSpanSlice.Length / 16; //loop is too short to use triangles - use lines

				int scaleInWaveForm = 0;
				WrappedCacheItem.WaveFormDataSlice result = null;
				if (tooLarge)
				{
					List<VertexPositionColor> baseWaves = new List<VertexPositionColor>();
					for (int w = 0; w <= width - scale; w += scale)
					{
						float x = ((float)w / (float)width * screenPos.Width) + screenPos.X;
						// Steps whose screen x falls outside 0 to rightEdge are skipped, so the
						// array can hold fewer points than there are steps.
						if (x > 0 && x < SelbevexCoreGame.GameShortCut.rightEdge)
						{
							// Integer division comes first: 22050 / 1400 = 15, so w = 400 reads
							// index 6000.
							int index = cleanSpanSlice.Length / width * w;
							if (index >= cleanSpanSlice.Length)
							{
								index = cleanSpanSlice.Length - 1;
							}
							float sample = ((float)(cleanSpanSlice[index]) / 32767f);
							// A cubic ease on the signed sample, then / 1.75 + 0.5 centres it
							// vertically; a sample of 0.5 becomes 0.875, then 1.0.
							sample = 1.0f - (1.0f - sample) * (1.0f - sample) * (1.0f - sample);
							float scaled = (float)(sample / 1.75f) + 0.5f;
							baseWaves.Add(
								new VertexPositionColor(new Vector3((float)w / width, scaled, 0), color));
						}
					}
					result = new WrappedCacheItem.WaveFormDataSlice
					{
						Color = color,
						Width = width,
						Slice = slice,
						Data = baseWaves.ToArray(),
						IsTriangles = false
					};

				}
				else
				{
					List<VertexPositionColor> triples = new List<VertexPositionColor>();
					for (int w = 0; w <= width - scale; w += scale)
					{
						float x0 = ((float)w / (float)width * screenPos.Width) + screenPos.X;
						float x1 = (((float)w + scale) / (float)width * screenPos.Width) + screenPos.X;
						float x = x1 - x0;

						if (x0 > 0 && x0 < SelbevexCoreGame.GameShortCut.rightEdge)
						{
							// The peak absolute value over the samples under this step, scaled to
							// roughly 0 to 0.99.
							float maxLength = (float)cleanSpanSlice.Slice((int)((float)cleanSpanSlice.Length / (float)width * w), (int)((float)cleanSpanSlice.Length / (float)width * scale)).ToArray().Max(s => Math.Abs(s * 0.99f)) / 32767;
							// Louder steps are brighter: the color is multiplied by a factor from
							// 0.5 to about 1.49.
							Color lineColor = color * (0.5f + maxLength);
							// A peak of 0.7 gives 0.1, which places the vertex pair at y 0.9 and
							// 0.1, symmetric about 0.5.
							float jumpDistance = 0.5f - (maxLength) / 1.75f;
							// Dividing by width - scale puts the last step at x = 1.0.
							float xPos = (float)w / (float)(width - (scale));
							triples.Add(new VertexPositionColor(new Vector3(xPos, 1.0f - jumpDistance, 0), lineColor));
							triples.Add(new VertexPositionColor(new Vector3(xPos, jumpDistance, 0), lineColor));
						}
					}
					result = new WrappedCacheItem.WaveFormDataSlice
					{
						Color = color,
						Width = width,
						Slice = slice,
						Data = triples.ToArray(),
						IsTriangles = true,
					};
				}
				ci.AmLoadingAThing = false;

				if (keep)
				{
					ci.WaveFormData[slice] = result;
				}
				Debug.WriteLine((DateTime.Now - dt).TotalMilliseconds);
				return result;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Always stores what it builds. It rebuilds when the slice is empty, the width differs by
		/// more than half the requested width, or the color or any waveform setting has changed.
		/// Each column becomes a vertex pair: the right channel's mean amplitude above the centre
		/// and the left's below it.
		/// </summary>
		public static VertexPositionColor[] RequestWaveFormData(this WrappedCacheItem ci, Rectangle screenPos, Color color, int slice)
		{
			if (ci == null || screenPos.Width == 0)
			{
				return null;
			}

			// For example, stored width 1000 and requested width 1500 differ by 500, which is not
			// above 750, so the stored data is reused.
			if ((ci.WaveFormData[slice] == null
			|| Math.Abs(ci.WaveFormData[slice].Width - screenPos.Width) > (screenPos.Width / 2) //we re-render when we render if aliasing is better now
			|| (ci.WaveFormData[slice].Accurate != SelbevexCoreGame.GameShortCut.UserSettings.AccurateWaveForms) //items older than the system setting
			|| ci.WaveFormData[slice].Color != color //we re-render when the peaks change
			|| ci.WaveFormData[slice].PointsArePronounced != SelbevexCoreGame.GameShortCut.UserSettings.PronouncedPeaks)
			|| ci.WaveFormData[slice].VolumeBasedBrightness != SelbevexCoreGame.GameShortCut.UserSettings.VolumeBasedBrightness)
			{
				var sliceDataSpan = new Span<byte>(ci.Left);
				var cleanSpan = MemoryMarshal.Cast<byte, short>(sliceDataSpan);
				var cleanSpanSlice = cleanSpan.Slice((cleanSpan.Length / 4) * slice, (cleanSpan.Length / 4));

				var sliceDataSpanR = new Span<byte>(ci.Right);
				var cleanSpanR = MemoryMarshal.Cast<byte, short>(sliceDataSpanR);
				// The offsets reuse the left channel's length, since WrappedDecodeFile builds both
				// channels to the same length.
				var cleanSpanSliceR = cleanSpanR.Slice((cleanSpan.Length / 4) * slice, (cleanSpan.Length / 4));

				// The column step is 2 for accurate waveforms; otherwise it grows with width, so a
				// width of 1500 gets 8.
				int scale = 2;
				if (!SelbevexCoreGame.GameShortCut.UserSettings.AccurateWaveForms)
				{
					if (screenPos.Width > 256) scale = 4;
					if (screenPos.Width > 1024) scale = 8;
					if (screenPos.Width > 2048) scale = 16;
				}

				// 1500 / 8 gives 187 columns. The count is capped at the slice length, and at 1024
				// when waveforms are not accurate.
				var num_pixels = screenPos.Width / scale;
				if (num_pixels > cleanSpanSlice.Length)
				{
					num_pixels = cleanSpanSlice.Length;
				}

				if (!SelbevexCoreGame.GameShortCut.UserSettings.AccurateWaveForms)
				{
					if (num_pixels > 1024)
					{
						num_pixels = 1024;
					}
				}

				var final = new VertexPositionColor[num_pixels * 2];

				// The number of samples averaged per column, at least 1.
				int div = (cleanSpanSlice.Length / screenPos.Width);
				if (div < 1) div = 1;
				int scale_mod = div;
				if (scale_mod > 512)
				{
					scale_mod = 512;
				}

				if (SelbevexCoreGame.GameShortCut.UserSettings.AccurateWaveForms)
				{
					if (scale_mod > 128)
					{
						scale_mod = 128;
					}
				}

				int hash = -1;
				Color newcol = color;
				float new_height_l = 0, new_height_r = 0, new_x = 0;
				int cache = num_pixels - scale;
				for (int pixel = 0; pixel < num_pixels; pixel++)
				{
					// With 22050 samples at width 1500, div is 14. At scale 8, column 10 starts at
					// index 1120 and averages 14 samples.
					int index = pixel * scale * div;
					if (index != hash)
					{
						var p_l = cleanSpanSlice.Slice(index, div);
						var p_r = cleanSpanSliceR.Slice(index, div);

						float vb_l = (float)p_l.ToArray().Average(x => Math.Abs(x * 0.998f)) / 32767;
						float vb_r = (float)p_r.ToArray().Average(x => Math.Abs(x * 0.998f)) / 32767;
						float scaled_l = vb_l;
						float scaled_r = vb_r;
						if (SelbevexCoreGame.GameShortCut.UserSettings.PronouncedPeaks)
						{
							//pronounced peaks
							scaled_l = 1 - (1 - scaled_l) * (1 - scaled_l) * (1 - scaled_l) * (1 - scaled_l) * (1 - scaled_l);
							scaled_r = 1 - (1 - scaled_r) * (1 - scaled_r) * (1 - scaled_r) * (1 - scaled_r) * (1 - scaled_r);
						}

						if (SelbevexCoreGame.GameShortCut.UserSettings.VolumeBasedBrightness)
						{
							newcol = color * (0.5f + (scaled_r + scaled_l) / 2);
						}
						else
						{
							newcol = color;
						}
						// The right vertex lands at 0.5 + v_r / 2 and the left at 0.5 - v_l / 2.
						new_height_l = 0.5f - scaled_l / 2;
						new_height_r = 0.5f - scaled_r / 2;

						new_x = (float)pixel / (float)(num_pixels - 1); //starts at 0
						hash = index;
					}
					final[pixel * 2] = new VertexPositionColor(new Vector3(new_x, 1.0f - new_height_r, 0), newcol);

					final[(pixel * 2) + 1] = new VertexPositionColor(new Vector3(new_x, new_height_l, 0), newcol);
				}

				// Records the settings used, so the check above can tell when they change.
				ci.WaveFormData[slice] = new WrappedCacheItem.WaveFormDataSlice
				{
					Data = final,
					Width = screenPos.Width,
					Slice = slice,
					Color = color,
					Accurate = SelbevexCoreGame.GameShortCut.UserSettings.AccurateWaveForms,
					VolumeBasedBrightness = SelbevexCoreGame.GameShortCut.UserSettings.VolumeBasedBrightness,
					PointsArePronounced = SelbevexCoreGame.GameShortCut.UserSettings.PronouncedPeaks
				};

				return final;
			}
			else
			{
				return ci.WaveFormData[slice].Data;
			}
		}

		/// <summary>
		/// Only enqueues; the delegate does the drawing with gd, so it must run where that device
		/// can render. It draws one bar per column of the whole left channel into a new target of
		/// width by height/2. It then swaps that target in as WaveFormSource and disposes the
		/// previous texture.
		/// </summary>
		public static void RequestImageGeneration(this SongData song, NGLoopModel loopModel, GraphicsDevice gd,
			ref List<Action> nonDrawActions, Texture2D pixel, int width, int height, bool createIfMissing = true)
		{

			WrappedCacheItem ci = song.GetCacheItem(loopModel, createIfMissing);
			if (ci == null)
			{
				return;
			}

			loopModel.RequestedImageGen = true;

			lock (nonDrawActions)
			nonDrawActions.Add(delegate
			{
				byte[] left = ci.Left;

				float floatHeight = height;

				var sliceDataSpan = new Span<byte>(left);
				var cleanSpan = MemoryMarshal.Cast<byte, short>(sliceDataSpan);

				RenderTarget2D renderTarget = new RenderTarget2D(gd, width, (int)floatHeight / 2, false, SurfaceFormat.Color, DepthFormat.Depth16, 1, RenderTargetUsage.PreserveContents);
				gd.SetRenderTarget(renderTarget);
				gd.Clear(Color.Transparent);

				SpriteBatch sb = new SpriteBatch(gd);
				sb.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
					SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);

				// Bars are centred on yeah / 2, the target's bottom edge, so only their upper
				// halves land inside it.
				int yeah = (int)floatHeight;
				int loopMax = 32767;

				for (int x = 0; x < width; x++)
				{
					// With 88200 shorts at width 1000, each column spans 88.2 samples, so column 3
					// averages samples 264 to 351.
					int s0 = (int)(((float)cleanSpan.Length / (float)width) * x);
					int s1 = (int)(((float)cleanSpan.Length / (float)width) * (x + 1));
					int slice = s1 - s0;
					int sliceAvg = (int)cleanSpan.Slice(s0, slice).ToArray().Average(s => Math.Abs((int)s));
					// yPix is mean / 32767 × height × 2, at least 1; a mean of 8192 at height 200
					// gives 100.
					float yPix = ((float)sliceAvg / loopMax) * yeah * 2;
					if (yPix < 1) yPix = 1;
					// Opacity is 0.75 + yPix / (height × 4), so yPix 100 at height 200 gives
					// 0.875.
					float fancy = (yPix / yeah / 4) + 0.75f;
					// Each bar is 2 pixels wide, so it overlaps the next column.
					sb.Draw(pixel, new Rectangle(x, (int)((yeah / 2f) - (yPix / 2)), 2, (int)yPix), Color.White * fancy);
				}

				sb.End();
				gd.SetRenderTarget(null);

				ci.WaveFormSource?.Dispose();
				ci.WaveFormSource = renderTarget;

				// Records the setting in force, so GetWaveForm stops requesting redraws until that
				// setting changes.
				ci.PointsArePronounced = SelbevexCoreGame.GameShortCut.UserSettings.PronouncedPeaks;
			});
		}
	}
}
