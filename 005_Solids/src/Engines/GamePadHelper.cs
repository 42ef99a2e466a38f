/*
 * Extends GamePadState with button edge tests, which compare this frame's state with the previous
 * one, and a cubic ramp of a thumbstick's vertical axis.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace selbevex
{
    public static class GamePadHelper
    {
        public enum ThumbStick
        {
            Left,
            Right,
        };

        /// <summary>
        /// True only on the frame a button goes from up to down; holding it returns false
        /// afterwards.
        /// </summary>
        public static bool JustPressed(this GamePadState currentState, GamePadState previousState, Microsoft.Xna.Framework.Input.Buttons button)
        => !previousState.IsButtonDown(button) && currentState.IsButtonDown(button);

        public static bool JustReleased(this GamePadState currentState, GamePadState previousState, Microsoft.Xna.Framework.Input.Buttons button)
        => previousState.IsButtonDown(button) && !currentState.IsButtonDown(button);

        /// <summary>
        /// Cubing keeps direction but damps small moves: Y of 1.0 gives 0.025 and 0.5 gives
        /// 0.003125; X is ignored.
        /// </summary>
        public static float RampedStick(this GamePadState currentState, ThumbStick stick)
        {
            return (stick == ThumbStick.Left
                ? currentState.ThumbSticks.Left.Y * currentState.ThumbSticks.Left.Y * currentState.ThumbSticks.Left.Y * 0.025f
                : currentState.ThumbSticks.Right.Y * currentState.ThumbSticks.Right.Y * currentState.ThumbSticks.Right.Y * 0.025f);
        }
    }
}
