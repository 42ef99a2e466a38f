/*
 * Extension methods on GamePadState: button edge detection against a previous state the caller
 * keeps, and a cubic response curve for a thumbstick's Y axis.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace dorvezo
{
	public static class GamePadHelper
	{
		public enum ThumbStick
		{
			Left = 0,
			Right,
		}
		/// <summary>
		/// True only on the first frame the button is down. The caller must pass last frame's
		/// state, or a held button keeps reporting true.
		/// </summary>
		public static bool JustPressed(this GamePadState currentState, GamePadState previousState, Buttons button)
		{
			return (previousState.IsButtonDown(button) == false && currentState.IsButtonDown(button));
		}

		public static bool JustReleased(this GamePadState currentState, GamePadState previousState, Buttons button)
		{
			return (previousState.IsButtonDown(button) && currentState.IsButtonDown(button) == false);
		}

		/// <summary>
		/// Cubing keeps the sign and softens small tilts: full tilt 1 gives 0.025, and half tilt
		/// 0.5 gives 0.125 * 0.025 = 0.003125. Only the Y axis is read.
		/// </summary>
		public static float RampedStick(this GamePadState currentState, ThumbStick stick)
		{
			return
			stick == ThumbStick.Left
				? currentState.ThumbSticks.Left.Y * currentState.ThumbSticks.Left.Y * currentState.ThumbSticks.Left.Y * 0.025f
				: currentState.ThumbSticks.Right.Y * currentState.ThumbSticks.Right.Y * currentState.ThumbSticks.Right.Y * 0.025f;
		}
	}
}
