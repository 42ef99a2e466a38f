using System;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.AudioEngine
{
    /// <summary>
    /// The reverb types a channel can use: each is a set of early echoes (taps)
    /// per side, read back from the channel's own audio by AudioCore's Reverb filter.
    /// A tap's Milliseconds is in the units AudioCore reads (x 44.1 x 0.125 samples).
    /// </summary>
    public static class ReverbLibrary
    {
        public class ReverbData
        {
            public float Milliseconds { get; set; }
            public float Damp { get; set; }
        }

        public class ReverbEcho
        {
            public ReverbData Left { get; set; }
            public ReverbData Right { get; set; }
        }

        public const string DefaultReverb = "Big Room";

        private static readonly Dictionary<string, List<ReverbEcho>> Reverbs = new Dictionary<string, List<ReverbEcho>>
        {
            { "Small Room", Build(6, 80, 480, 0.80f) },
            { "Big Room", Build(10, 160, 1200, 0.85f) },
            { "Hall", Build(14, 240, 2400, 0.88f) },
            { "Cathedral", Build(18, 320, 3600, 0.92f) },
            { "Plate", Build(16, 40, 640, 0.90f) },
        };

        /// <summary>
        /// Spreads the taps between first and last with a fixed irregular pattern
        /// (so they don't ring at one pitch), the right side slightly offset from the left,
        /// each tap quieter than the one before; the damps of a side add up to 1.
        /// </summary>
        private static List<ReverbEcho> Build(int taps, float firstMs, float lastMs, float decay)
        {
            float[] jitter = { 0.00f, 0.37f, -0.21f, 0.13f, -0.41f, 0.29f, -0.07f, 0.43f, -0.33f, 0.19f };
            var echoes = new List<ReverbEcho>();
            float total = 0;
            for (int t = 0; t < taps; t++)
            {
                total += (float)Math.Pow(decay, t);
            }

            float step = taps > 1 ? (lastMs - firstMs) / (taps - 1) : 0;
            for (int t = 0; t < taps; t++)
            {
                float damp = (float)Math.Pow(decay, t) / total;
                float left = firstMs + step * (t + jitter[t % jitter.Length] * 0.5f);
                float right = firstMs + step * (t + jitter[(t + 3) % jitter.Length] * 0.5f) + step * 0.11f;
                echoes.Add(new ReverbEcho
                {
                    Left = new ReverbData { Milliseconds = Math.Max(1, left), Damp = damp },
                    Right = new ReverbData { Milliseconds = Math.Max(1, right), Damp = damp }
                });
            }

            return echoes;
        }

        public static IEnumerable<string> AvailableReverbs()
        {
            return Reverbs.Keys.ToList();
        }

        /// <summary>
        /// The echoes of a reverb type; an unknown type gives the default ("Big Room")
        /// </summary>
        public static List<ReverbEcho> Get(string reverbType)
        {
            if (reverbType != null && Reverbs.TryGetValue(reverbType, out var echoes))
            {
                return echoes;
            }

            return Reverbs[DefaultReverb];
        }
    }
}
