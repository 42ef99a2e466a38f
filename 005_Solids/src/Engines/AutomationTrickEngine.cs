/*
 * Provides a fixed catalogue of automation shapes. Each AutomationTrickSystem pairs an Index and a
 * display name with a function of phase x, where one unit is one cycle, and for x in 0..1 each
 * shape returns a value in -1..1. ATSManager's static constructor fills the shared Tricks list
 * once, and each Index equals its position in that list. The two trance gate shapes call the
 * private TranceGate step function.
 */
using System;
using System.Collections.Generic;

namespace selbevex
{
    public class AutomationTrickSystem
    {
        public delegate float ProcessDelegate(float x);

        public int Index { get; set; }
        public string Name { get; set; }
        public ProcessDelegate Process { get; set; }

        /// <summary>
        /// Maps -1..1 onto 0..1: -1 gives 0, 0 gives 0.5 (so None normalizes to 0.5) and 1 gives 1;
        /// Process must already be set.
        /// </summary>
        public float NormalizedProcess(float x) => (Process.Invoke(x) + 1.0f) / 2.0f;

        public AutomationTrickSystem() { }
        public AutomationTrickSystem(int id, string name, ProcessDelegate proc) { Name = name; Process = proc; Index = id; }
    }

    public static class ATSManager
    {
        public static List<AutomationTrickSystem> Tricks { get; set; } = new List<AutomationTrickSystem>();

        static ATSManager()
        {
            Tricks.Add(new AutomationTrickSystem(0, "None", x => 0));
            Tricks.Add(new AutomationTrickSystem(1, "Sine Wave", x => (float)Math.Sin(x * Math.PI * 2)));
            Tricks.Add(new AutomationTrickSystem(2, "Inverted Sine Wave", x => (float)-Math.Sin(x * Math.PI * 2)));
            // The saws take x unwrapped: x=0 gives -1, x=0.75 gives 0.5, and x=1.5 gives 2, unlike
            // the curve and triangle shapes which use x % 1.
            Tricks.Add(new AutomationTrickSystem(3, "Up Saw", x => ((x - 0.5f) * 2)));
            Tricks.Add(new AutomationTrickSystem(4, "Down Saw", x => -((x - 0.5f) * 2)));
            // +1 for the first half of the cycle and -1 for the second, with x=0.5 giving 0; the
            // double gates repeat this twice per cycle (x=0.1 gives +1, x=0.3 gives -1), and
            // inverted variants negate.
            Tricks.Add(new AutomationTrickSystem(5, "Gate", x => -Math.Sign((x * 2) - 1)));
            Tricks.Add(new AutomationTrickSystem(6, "Inverted Gate", x => Math.Sign((x * 2) - 1)));
            Tricks.Add(new AutomationTrickSystem(7, "Double Gate", x => -Math.Sign((x * 4) % 2 - 1)));
            Tricks.Add(new AutomationTrickSystem(8, "Double Inverted Gate", x => Math.Sign((x * 4) % 2 - 1)));
            Tricks.Add(new AutomationTrickSystem(9, "Trance Gate", x => ATSManager.TranceGate(x)));
            Tricks.Add(new AutomationTrickSystem(10, "Inverse Trance Gate", x => -ATSManager.TranceGate(x)));
            Tricks.Add(new AutomationTrickSystem(11, "Curve Up", x => (x % 1.0f * (x % 1.0f) * (x % 1.0f)) * 2 - 1));
            Tricks.Add(new AutomationTrickSystem(12, "Curve Down", x => ((1.0f - x) % 1.0f * ((1.0f - x) % 1.0f) * ((1.0f - x) % 1.0f)) * 2 - 1));
            Tricks.Add(new AutomationTrickSystem(13, "Triangle Up", x => -(Math.Abs((((x % 1.0f) - 0.5f) * 4)) - 1)));
            Tricks.Add(new AutomationTrickSystem(14, "Triangle Down", x => (Math.Abs((((x % 1.0f) - 0.5f) * 4)) - 1)));
            Tricks.Add(new AutomationTrickSystem(15, "Inverse Curve Up", x => -((x % 1.0f * (x % 1.0f) * (x % 1.0f)) * 2 - 1)));
            Tricks.Add(new AutomationTrickSystem(16, "Inverse Curve Down", x => -(((1.0f - x) % 1.0f * ((1.0f - x) % 1.0f) * ((1.0f - x) % 1.0f)) * 2 - 1)));
        }

        /// <summary>
        /// Gives +1 on 0..0.125 and -1 on 0.125..0.25, then the same on 0.25..0.5, then +1 until
        /// 0.875 and -1 after that; exact edges such as 0.125 give 0.
        /// </summary>
        static float TranceGate(float x)
        {
            if (x < 0.25f)
            {
                return -Math.Sign((x * 8) - 1);
            }
            else if (x < 0.5f)
            {
                return -Math.Sign(((x - 0.25f) * 8) - 1);
            }
            else if (x < 0.875f)
            {
                return 1;
            }
            else
                return -1;
        }
    }
}
