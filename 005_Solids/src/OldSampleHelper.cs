/*
 * Loads 16-bit PCM samples from isolated storage or the title container and resizes sample arrays.
 * GetFitedData stretches by copying source windows from proportional positions, crossfading each
 * into the previous window's tail, then scaling to full amplitude; SimpleStretch picks nearest
 * samples instead. ByteConverter turns byte buffers into short arrays and back in host byte order,
 * and the loaders and the byte overload of GetFitedData pass through it.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework;

namespace selbevex
{
  public class OldSampleHelper
  {
    /// <summary>
    /// Drops the 44-byte header and reinterprets the remaining bytes as two-byte samples.
    /// </summary>
    public static short[] LoadWAV (string filename, IsolatedStorageFile IS)
    {
      return ByteConverter.ShortArrayFromByteArray (LoadPCMasByteArray (filename, true, IS));
    }

    public static byte[] LoadPCMasByteArray (string filename, bool WaveHeader, IsolatedStorageFile IS)
    {
      using (Stream str = IS.OpenFile (filename, FileMode.Open))
      {
        using (BinaryReader reader = new BinaryReader (str))
        {
          byte[] data = reader.ReadBytes ((int)str.Length);
          // The header is skipped by size, not parsed; a file under 44 bytes gives a negative
          // length and the allocation throws.
          if (WaveHeader)
          {
            byte[] dest = new byte[data.Length - 44];
            Buffer.BlockCopy (data, 44, dest, 0, dest.Length);
            data = dest;
          }
          return data;
        }
      }
    }

    public static byte[] GetFitedData (byte[] slice, int outputsize, int Window, int MixFractional)
    {
      return ByteConverter.ByteArrayFromShortArray (GetFitedData (ByteConverter.ShortArrayFromByteArray (slice), outputsize, Window, MixFractional));
    }

    /// <summary>
    /// Output window k starts at k*Window and takes Window+MixSize samples from the same fraction
    /// of the source: stretching 48000 samples to 96000 with Window 1000, the window at output 1000
    /// reads from source 500.
    /// </summary>
    public static short[] GetFitedData (short[] slice, int outputsize, int Window, int MixFractional)
    {
      //amplify stretched sample to maximum value
      int normalize = 0;

      //window initial parameters
      int Wsize = Window;
      // A MixFractional of zero throws here; Window 1000 with MixFractional 4 gives a 250-sample
      // overlap and fade steps of 1/250 = 0.004.
      int MixSize = Wsize / MixFractional;

      //time stretch ratio
      double StretchRatio = (double)slice.Length / (double)outputsize;

      // Equal lengths return the input array itself, without normalization.
      if (slice.Length == outputsize)
      {
        return slice;
      }
      short[] WASAPIData = new short[MixSize];
      //how much to reduce mixed data on next iteration
      float MixDecress = 1.0f / MixSize;
      //linear fade position of first and second samples
      float initialMixSampleFirst = 1.0f;
      float initialMixSampleSecond = 0.0f;
      //mixing coeficient Fist and second samples
      float MixCoeficientFisrt = 1.0f;
      float MixCoeficientSecond = 0.0f;

      int[] MixedData = new int[outputsize];
      short[] cleanData = new short[outputsize];
      double Progres = 0.0;
      int pos = 0;

      for (int i1 = 0; i1 < outputsize; i1 += Wsize)
      {
        Progres = (double)i1 / (double)outputsize;
        // The next step rounds pos up to an even index (7 becomes 8); the loops below bound every
        // read by slice.Length.
        pos = (int)((double)slice.Length * Progres);

        //Dirty hack--- I dont know how to fit PAIR and EVEN numbers :(
        pos += (pos % 2);

        //first window in buthering
        if (i1 == 0)
        {
          //insert as is
          for (int i3 = 0; i3 < Wsize + MixSize && i1 + i3 < MixedData.Length && pos + i3 < slice.Length; i3++)
          {
            MixedData[i1 + i3] = slice[pos + i3];
            normalize = Math.Max (normalize, Math.Abs (MixedData[i1 + i3]));
          }
        }
        else
        {
          //reset all
          initialMixSampleFirst = 1.0f;
          initialMixSampleSecond = 0.0f;
          MixCoeficientFisrt = 1.0f;
          MixCoeficientSecond = 0.0f;
          // Over the first MixSize samples the previous window's tail fades out as new source
          // fades in; past that the old data is still zero, so only new samples remain.
          for (int i2 = 0; i2 < Wsize + MixSize; i2++)
          {
            if (i1 + i2 >= MixedData.Length)
            {
              break;
              //buffered window out of range
            }
            if (pos + i2 >= slice.Length)
            {
              break;
              //slice window out of range
            }
            //fode sample first and second for mix (short = -32768..+32767), silence = 0.
            float A = (short)(MixedData[i1 + i2] * MixCoeficientFisrt);
            float B = (short)(slice[pos + i2] * MixCoeficientSecond);
            int result = (int)(A + B);

            MixedData[i1 + i2] = result;

            //normalize value
            if (result > normalize)
            {
              normalize = result;
            }

            if (-result > normalize)
            {
              normalize = -result;
            }

            // Weights change after each sample is mixed, so the first overlap sample is all old.
            // Both follow f(x)=2x-x²: with steps of 0.004 the old weight goes 1, 0.999984 and then
            // drops ever faster to 0, while the new one goes 0, 0.007984 and rises to 1; the
            // clamps absorb float drift.
            if (initialMixSampleFirst > 0.0f)
            {
              initialMixSampleFirst -= MixDecress;
              if (initialMixSampleFirst < 0)
              {
                initialMixSampleFirst = 0; 
              }
              //linear fade out
              MixCoeficientFisrt = -(initialMixSampleFirst * initialMixSampleFirst) + (2 * initialMixSampleFirst);
              //get acordence to square x / y linear function
              if (MixCoeficientFisrt < 0) MixCoeficientFisrt = 0;
              //clamp fade volume
              if (MixCoeficientFisrt > 1.0f) MixCoeficientFisrt = 1.0f;
            }

            if (initialMixSampleSecond < 1.0f)
            {
              initialMixSampleSecond += MixDecress;
              if (initialMixSampleSecond > 1.0f)
              {
                initialMixSampleSecond = 1.0f; 
              }
              //linear fade in
              MixCoeficientSecond = -(initialMixSampleSecond * initialMixSampleSecond) + (2 * initialMixSampleSecond);
              //get acordence to square x / y linear function
              if (MixCoeficientSecond > 1.0f) MixCoeficientSecond = 1.0f;
              //clamp fade volume
              if (MixCoeficientSecond < 0) MixCoeficientSecond = 0;
            }
          }
        }
        //Save part of buffered data for imprinting to next window
        if (i1 < (MixedData.Length - Wsize))
        {
          Buffer.BlockCopy (MixedData, (i1 + Wsize) - MixSize, WASAPIData, 0, MixSize * 2);
        }
      }

      //count amplification ratio
      float ratio = (float)short.MaxValue / normalize;

      //normalize stretched array to full amplitude
      for (int i1i4 = 0; i1i4 < MixedData.Length; i1i4++)
      {
        // ratio is 32767 over the largest absolute mixed value, so a peak of 16000 scales by about
        // 2.048 and lands at full scale.
        cleanData[i1i4] = (short)(MixedData[i1i4] * ratio);
      }

      return cleanData;
    }

    /// <summary>
    /// Output i takes input index floor(i*input.Length/DestLength), so 4 inputs stretched to 8
    /// outputs map i=3 to 1; an empty input with a positive DestLength throws.
    /// </summary>
    public static short[] SimpleStretch (short[] input, int DestLength)
    {
      short[] outp = new short[DestLength];

      for (int i = 0; i < DestLength; i++)
      {
        double Progres = (double)i / (double)DestLength;
        int pos = (int)(Progres * input.Length);
        outp[i] = input[pos];
      }
      return outp;
    }

    public static short[] SimpleStretch (short[] input, double Ratio)
    {
      // The length is truncated, so 10 samples at ratio 1.25 give 12 outputs, mapped as in the
      // overload above.
      int DestLength = (int)(input.Length * Ratio);
      short[] outp = new short[DestLength];

      for (int i = 0; i < DestLength; i++)
      {
        double Progres = (double)i / (double)DestLength;
        int pos = (int)(Progres * input.Length);
        if (Ratio > 1.0)
        {
          outp[i] = input[pos];
        }
        else
        {
          outp[i] = input[pos];
        }
      }
      return outp;
    }

    public static short[] LoadPCM (string filename)
    {
      return ByteConverter.ShortArrayFromByteArray (LoadPCMasByteArray (filename));
    }

    /// <summary>
    /// Returns the raw bytes of an asset under the content folder, with no header removed.
    /// </summary>
    public static byte[] LoadPCMasByteArray (string filename)
    {
      using (Stream str = Microsoft.Xna.Framework.TitleContainer.OpenStream ("content\\" + filename))
      {
        using (BinaryReader reader = new BinaryReader (str))
        {
          return reader.ReadBytes ((int)str.Length);
        }
      }
    }

    public class ByteConverter
    {
      /// <summary>
      /// On little-endian hosts byte2 is the high byte, and on big-endian hosts byte1 is, matching
      /// a short's in-memory layout.
      /// </summary>
      public static short ToShort (short byte1, short byte2)
      {
        if (BitConverter.IsLittleEndian)
        {
          return (short)((byte2 << 8) + byte1);
        }
        else
        {
          return (short)((byte1 << 8) + byte2);
        }
      }

      public static void FromShort (short number, out byte byte1, out byte byte2)
      {
        if (BitConverter.IsLittleEndian)
        {
          byte2 = (byte)(number >> 8);
          byte1 = (byte)(number & 255);
        }
        else
        {
          byte1 = (byte)(number >> 8);
          byte2 = (byte)(number & 255);
        }
      }
      /// <summary>
      /// Buffer.BlockCopy copies raw memory, so samples take host byte order; an odd byte count
      /// exceeds the destination and throws.
      /// </summary>
      public static short[] ShortArrayFromByteArray (byte[] inp)
      {
        short[] temp = new short[inp.Length / 2];
        Buffer.BlockCopy (inp, 0, temp, 0, inp.Length);
        return temp;
      }

      public static byte[] ByteArrayFromShortArray (short[] inp)
      {
        byte[] temp = new byte[inp.Length * 2];
        Buffer.BlockCopy (inp, 0, temp, 0, inp.Length * 2);
        return temp;
      }

      /// <summary>
      /// Swaps each adjacent byte pair in place to flip 16-bit order; an odd length reads past the
      /// end on the last pair. The overload below writes to a new array instead.
      /// </summary>
      public static void ByteSwithInArray (ref byte[] Switch)
      {
        for (int i = 0; i < Switch.Length; i += 2)
        {
          byte T = Switch[i];
          byte P = Switch[i + 1];
          Switch[i] = P;
          Switch[i + 1] = T;
        }
      }

      public static byte[] ByteSwithInArray (byte[] Switch)
      {
        byte[] temp = new byte[Switch.Length];

        for (int i = 0; i < Switch.Length; i += 2)
        {
          byte T = Switch[i];
          byte P = Switch[i + 1];
          temp[i] = P;
          temp[i + 1] = T;
        }
        return temp;
      }
    }
  }
}
