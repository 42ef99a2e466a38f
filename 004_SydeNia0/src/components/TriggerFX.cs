/*
 * Applies sample-buffer effects, each one a nested class implementing ITriggerFX, and a Manager
 * finds them by reflection. Manager.Init creates one instance of each qualifying nested type and
 * stores it in EffectsLib under its GetIndex value. RunFX then looks up an index and calls that
 * instance's Process. Each Process takes its slice length as buffer length / 4, works on the
 * quarter chosen by slice, and returns the array it was given. Several Process methods read from
 * the second buffer, and some first overwrite its start with a copy of the slice. Init must run
 * before RunFX.
 */
#region using

using Microsoft.Xna.Framework;

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace dorvezo {

	public class TriggerFX {

		public class Manager {

			/// <summary>
			/// Keyed by each effect's GetIndex value; a second type reporting an index already
			/// present makes Add throw inside Init's try, so that type is skipped.
			/// </summary>
			public Dictionary<int, TriggerFXInstance> EffectsLib = new Dictionary<int, TriggerFXInstance>();

			/// <summary>
			/// Catalog entry built once in Init. It copies the effect's metadata and holds the live
			/// instance whose Process RunFX calls.
			/// </summary>
			public class TriggerFXInstance {

				#region properties

				public string FullName { get; set; }

				public string TLA { get; set; }

				public string TLALine2 { get; set; }

				public int Index { get; set; }

				public Guid Id { get; set; }

				public bool SupportsParams { get; set; }
				public TriggerFXCategory Category { get; set; }
				public ITriggerFX Instance { get; set; }

				#endregion properties

			}

			public void Init() {

				// GetNestedTypes returns public nested types only. ITriggerFX is itself nested
				// here and is assignable from itself, so it passes this filter too; CreateInstance
				// then throws for the interface, and the catch logs the message and moves on.
				var typeArray = typeof(TriggerFX).GetNestedTypes().Where(x => typeof(ITriggerFX).IsAssignableFrom(x));

				foreach (Type toOpType in typeArray) {

					try {

						// A type that fails construction or yields null throws either here or at
						// GetIndex below, and the catch skips it, so EffectsLib holds only effects
						// that were created and added without error.
						ITriggerFX instance = Activator.CreateInstance(toOpType) as ITriggerFX;

						EffectsLib.Add(instance.GetIndex(), new TriggerFXInstance {
							Category = instance.GetCategory(),

							Id = instance.GetId(),
							Index = instance.GetIndex(),
							TLA = instance.GetTLA(),
							TLALine2 = instance.GetTLALine2(),

							SupportsParams = instance.GetSupportsParams(),
							Instance = instance,
							FullName = CamelToSpaces(toOpType.Name)
						});

					}

					catch (Exception ex) {

						System.Diagnostics.Debug.WriteLine(ex.Message);

					}

				}

				System.Diagnostics.Debug.WriteLine("added " + EffectsLib.Count + " triggerFX");
			}

			/// <summary>
			/// Inserts a space before a character when the previous character equals its own
			/// lower-case form and the current one equals its own upper-case form. Digits satisfy
			/// both tests, so "DoubleDown1" becomes "Double Down 1". "RetriggerX2" becomes
			/// "Retrigger X2", because the upper-case X before the 2 fails the lower-case test. An
			/// empty input returns an empty string.
			/// </summary>
			private string CamelToSpaces(string input) {

				string result = "";
				for (int i = 0; i < input.Length; i++) {

					if (i > 0 &&
						input.Substring(i - 1, 1) == input.Substring(i - 1, 1).ToLower() &&
						input.Substring(i, 1) == input.Substring(i, 1).ToUpper()) {

						result += " ";
					}

					result += input.Substring(i, 1);

				}

				return result;
			}

			/// <summary>
			/// A missing index throws KeyNotFoundException from the dictionary. Note the argument
			/// order differs from Process, which takes (input, orig, slice, param).
			/// </summary>
			public short[] RunFX(int index, int param, int slice, short[] input, short[] orig) {

				return EffectsLib[index].Instance.Process(input, orig, slice, param);

			}

		}

		/// <summary>
		/// The positions are in samples, and BlockCopy works in bytes, so each offset and length is
		/// doubled for the two-byte short. The array is changed in place. The helper's result must
		/// hold at least fxlen samples, or the copy back throws.
		/// </summary>
		public static void pitchShift(ref short[] sm, int fxpos, int fxlen, int notes, bool up) {

			short[] toshift = new short[fxlen];

			Buffer.BlockCopy(sm, fxpos * 2, toshift, 0, fxlen * 2);

			short[] ishifted = dorvezo.Helpers.CSharpWavPack.SampleHelper.PitchShift(toshift, notes, up);

			Buffer.BlockCopy(ishifted, 0, sm, fxpos * 2, fxlen * 2);
		}

		public enum TriggerFXCategory {

			Slice,
			Pitch,
			Time,
			InPlace,
			Volume

		}

		public interface ITriggerFX {

			bool GetSupportsParams();

			string GetTLA();

			string GetTLALine2();

			int GetIndex();

			Guid GetId();

			TriggerFXCategory GetCategory();

			/// <summary>
			/// Only the effects whose GetSupportsParams returns true (PitchDown, PitchUp, InPlace)
			/// use param; every other Process here ignores it.
			/// </summary>
			short[] Process(short[] input, short[] orig, int slice, int param);

		}

		#region effects

		#region pitch

		public class PitchDown : ITriggerFX {

			public bool GetSupportsParams() => true;

			public string GetTLA() => "TNDN";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 0;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C500}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Pitch;

			public short[] Process(short[] input, short[] orig, int slice, int param) {

				// With 4000 samples, sliceLen is 1000 and slice 2 gives start 2000, so samples
				// 2000 to 2999 are shifted by param. When the length is not a multiple of 4, the
				// trailing remainder (3 samples out of 4003) lies in no slice.
				int sliceLen = input.Length / 4;
				int start = sliceLen * slice;

				pitchShift(ref input, start, sliceLen, param, false);

				return input;
			}

		}

		public class PitchUp : ITriggerFX {

			public bool GetSupportsParams() => true;

			public string GetTLA() => "TNUP";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 1;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C501}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Pitch;

			public short[] Process(short[] input, short[] orig, int slice, int param) {

				int sliceLen = input.Length / 4;
				int start = sliceLen * slice;

				pitchShift(ref input, start, sliceLen, param, true);

				return input;
			}

		}

		#endregion pitch

		#region slice

		#region retrig

		public class RetriggerX2 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "RT";

			public string GetTLALine2() => "X2";

			public int GetIndex() => 10;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C510}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] orig, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				// Copies the first half of the slice over the second half, so it plays twice. With
				// sliceLen 1000 and start 0, samples 0 to 499 land on 500 to 999; with an odd
				// sliceLen of 1001, the final sample keeps its value.
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (sliceLen / 2)), (sliceLen / 2) * 2);

				return sample;

			}

		}

		public class RetriggerX4 : ITriggerFX {

			public bool GetSupportsParams() => false;
			public string GetTLA() => "RT";
			public string GetTLALine2() => "X4";
			public int GetIndex() => 11;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C511}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] orig, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				// Copies the first quarter of the slice into the second, third and fourth
				// quarters; the source range never overlaps a target. With sliceLen 1002, the
				// quarter is 250, so samples 1000 and 1001 of the slice are left as they were.
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (sliceLen / 4)), (sliceLen / 4) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (2 * (sliceLen / 4))), (sliceLen / 4) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (3 * (sliceLen / 4))), (sliceLen / 4) * 2);

				return sample;
			}

		}

		public class RetriggerX8 : ITriggerFX {

			public bool GetSupportsParams() => false;
			public string GetTLA() => "RT";
			public string GetTLALine2() => "X8";
			public int GetIndex() => 19;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C518}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] orig, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				// Same as RetriggerX4, but with eighths, so the first eighth repeats eight times:
				// with sliceLen 1000, 125 samples are written at offsets 125 through 875.
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (sliceLen / 8)), (sliceLen / 8) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (2 * (sliceLen / 8))), (sliceLen / 8) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (3 * (sliceLen / 8))), (sliceLen / 8) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (4 * (sliceLen / 8))), (sliceLen / 8) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (5 * (sliceLen / 8))), (sliceLen / 8) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (6 * (sliceLen / 8))), (sliceLen / 8) * 2);
				Buffer.BlockCopy(sample, start * 2, sample, 2 * (start + (7 * (sliceLen / 8))), (sliceLen / 8) * 2);

				return sample;
			}

		}

		#endregion retrig

		#region stretch

		public class Stretch : ITriggerFX {

			public bool GetSupportsParams() => false;
			public string GetTLA() => "STR";
			public string GetTLALine2() => string.Empty;
			public int GetIndex() => 12;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C512}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] orig, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				// The slice is copied out first, because the loop writes back into the same range
				// it reads from.
				short[] orgBit = new short[sliceLen];

				Buffer.BlockCopy(sample, start * 2, orgBit, 0, sliceLen * 2);

				int sourcePos = -1;

				int len = 2048;
				int targetPos = 1;

				// Each 2048-sample output block k reads from orgBit at 256·k (r / 8), so
				// successive blocks overlap heavily in the source. With sliceLen 10000, r takes
				// the values 0, 2048, 4096 and 6144, writing up to offset 8191; the samples after
				// that stay unchanged. A slice of 2048 samples or fewer is not changed at all.
				for (int r = 0; r < sliceLen - len; r += len) {

					sourcePos = r / 8;
					targetPos = start + r;

					Buffer.BlockCopy(orgBit, sourcePos * 2, sample, targetPos * 2, len * 2);

				}

				return sample;
			}

		}

		public class Shuffle1 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "SHF";
			public string GetTLALine2() => "1";

			public int GetIndex() => 13;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C513}");
			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLen = sample.Length / 4;

				// Both the slice length and the block size div are rounded down to multiples of 4.
				// start uses the rounded length, so with 4008 samples, slice 1 starts at 1000
				// rather than 1002.
				sliceLen = sliceLen - (sliceLen % 4);
				int div = sliceLen / 4;
				div = div - (div % 4);

				int start = sliceLen * slice;

				// Writes org's quarters in the order third, second, fourth, first. Each copy is
				// sliceLen / 4 long, while the blocks are div apart. With 4000 samples: sliceLen
				// 1000, div 248, and copies of 250 land at 0, 248, 496 and 744. Each one overlaps
				// the next by two samples, with the later copy winning, and offsets 994 to 999
				// keep their previous values.
				Buffer.BlockCopy(org, (start * 2) + (2 * (2 * div)), sample, 2 * start, (sliceLen / 4) * 2);
				Buffer.BlockCopy(org, (start * 2) + (2 * div), sample, 2 * (start + div), (sliceLen / 4) * 2);
				Buffer.BlockCopy(org, (start * 2) + (2 * (3 * div)), sample, 2 * (start + (2 * div)), (sliceLen / 4) * 2);
				Buffer.BlockCopy(org, (start * 2), sample, 2 * (start + (3 * div)), (sliceLen / 4) * 2);

				return sample;
			}

		}

		public class Shuffle2 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "SHF";
			public string GetTLALine2() => "2";

			public int GetIndex() => 14;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C514}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLen = sample.Length / 4;

				sliceLen = sliceLen - (sliceLen % 4);
				int start = sliceLen * slice;

				int div = sliceLen / 4;

				div = div - (div % 4);

				// Writes org's blocks in the order fourth, first, second, third. Each copy is div
				// long, so with 4000 samples (div 248) offsets 992 to 999 of the slice are not
				// written.
				Buffer.BlockCopy(org, (start * 2) + (2 * (3 * div)), sample, 2 * start, div * 2);
				Buffer.BlockCopy(org, (start * 2), sample, 2 * (start + div), div * 2);
				Buffer.BlockCopy(org, (start * 2) + (2 * div), sample, 2 * (start + (2 * div)), div * 2);
				Buffer.BlockCopy(org, (start * 2) + (2 * (2 * div)), sample, 2 * (start + (3 * div)), div * 2);

				return sample;
			}

		}

		#endregion stretch

		#region reorder

		public class Slice1 : ITriggerFX {

			public bool GetSupportsParams() => false;
			public string GetTLA() => "SLC";
			public string GetTLALine2() => "1";
			public int GetIndex() => 15;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C515}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				// Copies the first quarter of org, counted from org's start rather than from the
				// chosen slice, over the chosen slice. Slice2 to Slice4 use the second to fourth
				// quarters.
				Buffer.BlockCopy(org, 0, sample, start * 2, sliceLen * 2);

				return sample;
			}

		}

		public class Slice2 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "SLC";
			public string GetTLALine2() => "2";
			public int GetIndex() => 16;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C516}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				Buffer.BlockCopy(org, sliceLen * 2, sample, start * 2, sliceLen * 2);

				return sample;
			}

		}

		public class Slice3 : ITriggerFX {

			public bool GetSupportsParams() => false;
			public string GetTLA() => "SLC";
			public string GetTLALine2() => "3";
			public int GetIndex() => 17;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C517}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				Buffer.BlockCopy(org, sliceLen * 2 * 2, sample, start * 2, sliceLen * 2);

				return sample;
			}

		}

		public class Slice4 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "SLC";
			public string GetTLALine2() => "4";
			public int GetIndex() => 18;
			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C518}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Slice;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLen = sample.Length / 4;
				int start = sliceLen * slice;

				Buffer.BlockCopy(org, sliceLen * 2 * 3, sample, start * 2, sliceLen * 2);

				return sample;

			}

		}

		#endregion reorder

		#endregion slice

		#region time

		#region world spin

		public class Stop : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "STP";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 40;

			public Guid GetId() => Guid.Parse("{8FC7E71D-2B30-40E8-8A3A-B20D5045C540}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] origSample, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// This overwrites the caller's origSample from index 0 with the slice, and the
				// loop reads from that copy.
				Buffer.BlockCopy(sample, start * 2, origSample, 0, sliceLength * 2);

				float foo = 0;

				float spin = 1f;

				// Each pass copies two samples from origSample at floor(foo) to sample[s]. The
				// even byte offsets come from subtracting the remainder mod 2. The read position
				// foo gains spin, which starts near 1 and is multiplied by 0.9998 each pass, while
				// s gains 2. So reading runs at about half speed and keeps slowing. Because the
				// gains form a geometric series, foo never exceeds 5000. When the guard fails,
				// only sample[s] is zeroed.
				for (int s = start, i = 2; s < start + sliceLength; s += i) {

					spin *= .9998f;

					foo += spin;

					if (foo < allLength && foo < origSample.Length && s + i < origSample.Length) {
						Buffer.BlockCopy(origSample, (int)((foo * 2) - (foo * 2) % i), sample, (s * 2) - ((s * i) % 2), i * 2);
					}
					else {
						sample[s] = 0;
					}

				}

				return sample;
			}
		}

		public class Slow : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "SLO";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 41;

			public Guid GetId() => Guid.Parse("{8FC7E71D-2B30-40E8-8A3A-B20D5045C541}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] origSample, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				Buffer.BlockCopy(sample, start * 2, origSample, 0, sliceLength * 2);

				float foo = 0;

				float spin = 1f;

				// Reads origSample[(int)foo] for each output sample, with a step that starts near
				// 1 and shrinks by 0.99999 each time. After 1000 samples, the step is about 0.990,
				// so playback slows gradually, and foo can never pass 100000. Reads past the
				// copied slice return whatever else origSample holds.
				for (int s = start; s < start + sliceLength; s++) {

					spin *= .99999f;

					foo += spin;

					if ((int)foo < origSample.Length) {
						sample[s] = origSample[(int)foo];
					}

					else {
						sample[s] = 0;
					}

				}

				return sample;
			}
		}

		public class On : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "On";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 42;

			public Guid GetId() => Guid.Parse("{8FC7E71D-2B30-40E8-8A3A-B20D5045C542}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] origSample, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				Buffer.BlockCopy(sample, start * 2, origSample, 0, sliceLength * 2);

				// The slice is reversed before the slowing read and reversed again at the end. The
				// result plays forward, slow at the slice start and speeding up, and reaches close
				// to the original last samples at the slice end.
				Array.Reverse(origSample, 0, sliceLength);

				float foo = 0;

				float spin = 1f;

				allLength = origSample.Length;

				for (int i = start; i < start + sliceLength; i++) {

					spin *= .9999f;

					foo += spin;

					if (foo < allLength) {
						sample[i] = origSample[(int)foo];
					}
					else {
						sample[i] = 0;
					}

				}
				Array.Reverse(sample, start, sliceLength);
				return sample;
			}
		}

		public class Wiki : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "WIK";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 43;

			public Guid GetId() => Guid.Parse("{8FC7E71D-2B30-40E8-8A3A-B20D5045C543}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] origSample, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// Unlike the effects above, this reads origSample at start plus the offset, and
				// does not first copy the slice into it.
				float wiki = 0;

				float spin = 1f;
				float growRate = .9999f;

				allLength = origSample.Length;

				for (int s = start; s < start + sliceLength; s++) {

					spin *= growRate;

					// The step shrinks by 0.9999 per sample until it drops below 0.4, about 9163
					// samples in. From then on it grows by 1.0002 per sample; growRate never
					// switches back, so the read speeds up without limit.
					if (spin < .4f) {
						growRate = 1.0002f;
					}

					wiki += spin;

					if (start + wiki < allLength) {
						sample[s] = origSample[start + (int)wiki];
					}

					else {
						sample[s] = 0;
					}

				}
				return sample;
			}

		}

		public class Forward : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "FW";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 44;

			public Guid GetId() => Guid.Parse("{8FC7E71D-2B30-40E8-8A3A-B20D5045C544}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] origSample, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				Buffer.BlockCopy(sample, start * 2, origSample, 0, sliceLength * 2);

				float foo = 0;

				float spin = 1f;

				for (int s = start; s < start + sliceLength; s++) {

					// The step grows by 1.000005 per sample, to about 1.65 after 100000 samples,
					// so the copied slice plays faster and faster. Positions past origSample's end
					// become silence.
					spin *= 1.000005f;

					foo += spin;

					if ((int)foo < origSample.Length) {
						sample[s] = origSample[(int)foo];
					}

					else {
						sample[s] = 0;
					}

				}
				return sample;
			}

		}

		#endregion world spin

		#region doubles

		public class DoubleUp : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "DBL";

			public string GetTLALine2() => "UP";

			public int GetIndex() => 45;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C545}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// Takes every other sample of org's slice, which gives double speed, and writes
				// the result into both halves. With sliceLen 1000, org offsets 0, 2, …, 998 fill 0
				// to 499, and the same values fill 500 to 999. If sliceLen is odd, the last sample
				// is not written.
				for (int t = 0; t < sliceLength / 2; t++) {

					sample[t + start] = org[(t * 2) + (start)];
					sample[t + start + ((sliceLength / 2))] = org[(t * 2) + (start)];

				}

				return sample;
			}

		}

		public class DoubleDown1 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "DBL";

			public string GetTLALine2() => "DN1";

			public int GetIndex() => 46;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C546}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// Writes each of the first sliceLength / 2 samples of org's slice twice, so the
				// first half plays at half speed across the whole slice. With sliceLen 1000, org
				// offset t fills output offsets 2t and 2t + 1.
				for (int t = 0; t < sliceLength / 2; t++) {

					sample[(t * 2) + start] = org[(t) + (start)];
					sample[(t * 2) + (start + 1)] = org[(t) + (start)];

				}

				return sample;
			}

		}

		public class DoubleDown2 : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "DBL";

			public string GetTLALine2() => "DN2";

			public int GetIndex() => 47;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C547}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// Same as DoubleDown1, but it stretches the second half of org's slice, starting
				// at start + sliceLength / 2.
				for (int s = 0; s < sliceLength / 2; s++) {

					sample[(s * 2) + start] = org[(s)+(start + (sliceLength / 2))];
					sample[(s * 2) + start + 1] = org[(s)+(start + (sliceLength / 2))];

				}

				return sample;
			}

		}

		#endregion doubles

		public class Reverse : ITriggerFX {

			public bool GetSupportsParams() => false;

			public string GetTLA() => "REV";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 48;
			public Guid GetId() => Guid.Parse("{8FC7E71D-2B30-40E8-8A3A-B20D5045C548}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.Time;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int allLength = sample.Length;

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// Reverses only the chosen slice within sample; org is not used.
				Array.Reverse(sample, start, sliceLength);

				return sample;
			}

		}

		#endregion time

		#region in place

		public class InPlace : ITriggerFX {

			public bool GetSupportsParams() => true;

			public string GetTLA() => "IPE";

			public string GetTLALine2() => string.Empty;

			public int GetIndex() => 80;

			public Guid GetId() => new Guid("{8FC7E71D-2B30-40E8-8A3A-B20D5045C580}");

			public TriggerFXCategory GetCategory() => TriggerFXCategory.InPlace;

			public short[] Process(short[] sample, short[] org, int slice, int param) {

				int sliceLength = sample.Length / 4;

				int start = sliceLength * slice;

				// param selects the entry in an effects library outside this file.
				var effect = selbevex.AudioEngine.Effects.InPlaceEffects.InPlaceEffectManager.EffectsLibrary[param];

				for (int s = start; s < start + sliceLength; s++) {

					// Passing the element by ref lets the effect change each sample in the array
					// directly.
					effect.Process(ref sample[s]);

				}

				return sample;
			}

		}

		#endregion in place

		#endregion effects

	}
}
