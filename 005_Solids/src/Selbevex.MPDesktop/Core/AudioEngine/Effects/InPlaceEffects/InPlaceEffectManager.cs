using System;
using System.Collections.Generic;

namespace selbevex.AudioEngine.Effects.InPlaceEffects
{
    /// <summary>
    /// The per-sample effects the InPlace trigger fx (index 80) applies to a slice;
    /// the trigger fx's param is the key here. Keys are the FilterDo numbers of the same effects.
    /// </summary>
    public static class InPlaceEffectManager
    {
        public static Dictionary<int, IInPlaceEffect> EffectsLibrary = new Dictionary<int, IInPlaceEffect>();

        static InPlaceEffectManager()
        {
            foreach (var effect in new IInPlaceEffect[] { new RateCrush(), new BitCrush(), new Clipper() })
            {
                EffectsLibrary.Add(effect.GetIndex(), effect);
            }
        }
    }

    /// <summary>
    /// Holds every 8th sample: the sample rate drops to 1/8
    /// </summary>
    public class RateCrush : IInPlaceEffect
    {
        private const int Hold = 8;
        private int counter;
        private short held;

        public void Process(ref short input)
        {
            if (counter % Hold == 0)
            {
                held = input;
            }

            counter = (counter + 1) % Hold;
            input = held;
        }

        public int GetIndex() => (int)FilterDo.RateCrush;
        public string GetName() => "Rate Crush";
        public string GetShortCode() => FilterShort.RC.ToString();
    }

    /// <summary>
    /// Drops the low bits: 16 levels each way (4 bit)
    /// </summary>
    public class BitCrush : IInPlaceEffect
    {
        private const int Step = 2048;

        public void Process(ref short input)
        {
            input = (short)(input / Step * Step);
        }

        public int GetIndex() => (int)FilterDo.BitCrush;
        public string GetName() => "Bit Crush";
        public string GetShortCode() => FilterShort.BC.ToString();
    }

    /// <summary>
    /// Hard clips at half level, then brings the level back up
    /// </summary>
    public class Clipper : IInPlaceEffect
    {
        private const short Upper = short.MaxValue / 2;
        private const short Lower = short.MinValue / 2;

        public void Process(ref short input)
        {
            int value = Math.Clamp((int)input, Lower, Upper) * 2;
            input = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
        }

        public int GetIndex() => (int)FilterDo.Clipper;
        public string GetName() => "Clipper";
        public string GetShortCode() => FilterShort.CL.ToString();
    }
}
