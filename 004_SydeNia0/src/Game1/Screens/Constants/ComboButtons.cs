/*
 * Gives each direction a keyboard key and, for the arrow entries, a D-pad button as well. The
 * arrow and scroll groups split the arrow keys and W/A/S/D between them: when SwapWASD is true the
 * arrow entries use W/A/S/D and the scroll entries use the arrow keys, and the other way round
 * when it is false.
 */
#region using

using selbevex;

using Microsoft.Xna.Framework.Input;

#endregion using

namespace dorvezo.Screens {

	public static class ComboButtons {

		/// <summary>
		/// Each get builds a new ComboInput and reads SwapWASD at that moment, so a settings change
		/// applies on the next read with no cached value to reset.
		/// </summary>
		public static ComboInput UpArrow => new ComboInput {
			GamePadButton = Buttons.DPadUp,
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.W : Keys.Up
		};

		public static ComboInput DownArrow => new ComboInput {
			GamePadButton = Buttons.DPadDown,
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.S : Keys.Down
		};

		public static ComboInput LeftArrow => new ComboInput {
			GamePadButton = Buttons.DPadLeft,
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.A : Keys.Left
		};

		public static ComboInput RightArrow => new ComboInput {
			GamePadButton = Buttons.DPadRight,
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.D : Keys.Right
		};

		/// <summary>
		/// Scroll entries set no GamePadButton, so they are bound only to keys.
		/// </summary>
		public static ComboInput UpScroll => new ComboInput {
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.Up : Keys.W
		};

		public static ComboInput DownScroll => new ComboInput {
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.Down : Keys.S
		};

		public static ComboInput LeftScroll => new ComboInput {
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.Left : Keys.A
		};

		public static ComboInput RightScroll => new ComboInput {
			Key = Game1.GameShortCut.Settings.SwapWASD ? Keys.Right : Keys.D
		};
	}

}
