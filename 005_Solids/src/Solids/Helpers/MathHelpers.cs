/*
 * Numeric helpers. `VolumeLog` returns its input unchanged and `Logmanize` cubes it, so 0.5
 * becomes 0.125.
 */
using System;
using System.Windows;

namespace selbevex.Helpers
{
    public static class MathHelpers
    {
        public static float VolumeLog(this float input)
        {
            return input;
        }

        

        /// <summary>
        /// Always-non-negative remainder for positive `m`. Example: -3 mod 5 is -3 % 5 = -3, plus 5
        /// = 2. When `m` is 0, `x` is returned as is.
        /// </summary>
        public static int Modulo(this int x, int m)
        {
            if (m == 0) return x;

            var r = x % m;
            return r < 0 ? r + m : r;
        }

        public static float Modulo(this float x, int m)
        {
            if (m == 0) return x;

            var r = x % m;
            return r < 0 ? r + m : r;
        }

        /// <summary>
        /// Example: 120 bpm gives 60 * 44100 / 120 * 4 = 88200.
        /// </summary>
        public static int BpmToSamples(int bpm)
        {
            return (int)(60f * 44100 / bpm * 4); //One Bar
        }

        public static int SamplesToBpm(int samples, int bars)
        {

            // Averages samples per bar, divides that into 60 * 44100, multiplies by 64 and rounds
            // up.
            return (int)Math.Ceiling(60f * 44100 / ((float)samples / (float)bars) * (4 * 16f));
        }

        public static float Logmanize(this float input)
        {
            return input * input * input;
        }


    }
}
