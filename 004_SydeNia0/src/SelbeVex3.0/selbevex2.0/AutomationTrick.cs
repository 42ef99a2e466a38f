/*
 * Provides a fixed table of named shapes that turn a phase x from 0 to 1 into a value from -1 to
 * 1: sine, saws, gates, and double gates that switch twice per unit. NormalizedProcess rescales
 * any shape to the range 0 to 1.
 */
using System;

namespace dorvezo
{
	public class AutomationTrickSystem
	{
		public delegate float ProcessDelegate(float x);

		public int Index { get; set; }

		public string Name { get; set; }

		public ProcessDelegate Process { get; set; }

		/// <summary>
		/// Maps -1..1 to 0..1: the sine at x = 0.25 gives (1 + 1) / 2 = 1, and "None" always gives
		/// 0.5. Process must be assigned first, because the parameterless constructor leaves it
		/// null.
		/// </summary>
		public float NormalizedProcess(float x)
		{
			return (Process(x) + 1.0f) / 2.0f;
		}


		public AutomationTrickSystem() { }
		public AutomationTrickSystem(int id, string name, ProcessDelegate proc)
		{
			Name = name;
			Process = proc;
			Index = id;
		}
	}

	public static class ATSManager
	{
		public static System.Collections.Generic.List<AutomationTrickSystem> Tricks { get; set; } = new System.Collections.Generic.List<AutomationTrickSystem>();
		/// <summary>
		/// Each Index equals the entry's position in Tricks, so an index can select straight from
		/// the list.
		/// </summary>
		static ATSManager()
		{
			Tricks.Add(new AutomationTrickSystem(0, "None", x => 0.0f));
			Tricks.Add(new AutomationTrickSystem(1, "Sine Wave", x => ((float)Math.Sin(x * 2 * (float)Math.PI))));
			Tricks.Add(new AutomationTrickSystem(2, "Inverted Sine Wave", x => ((float)(-Math.Sin(x * 2 * (float)Math.PI)))));
			Tricks.Add(new AutomationTrickSystem(3, "Up Saw", x => ((float)(x - 0.5f) * 2)));
			Tricks.Add(new AutomationTrickSystem(4, "Down Saw", x => ((float)-((x - 0.5f) * 2))));
			// For x below 0.5 this gives 1, above 0.5 it gives -1, and at exactly 0.5 it gives
			// Sign(0) = 0.
			Tricks.Add(new AutomationTrickSystem(5, "Gate", x => ((float)-Math.Sign(x * 2 - 1))));
			Tricks.Add(new AutomationTrickSystem(6, "Inverted Gate", x => ((float)Math.Sign(x * 2 - 1))));
			// x * 4 % 2 repeats every 0.5. For example, x = 0.1 gives 0.4 - 1, so the result is 1,
			// and x = 0.3 gives 1.2 - 1, so the result is -1.
			Tricks.Add(new AutomationTrickSystem(7, "Double Gate", x => ((float)-Math.Sign((x * 4) % 2 - 1))));
			Tricks.Add(new AutomationTrickSystem(8, "Double Inverted Gate", x => ((float)Math.Sign((x * 4) % 2 - 1))));
		}
	}
}
