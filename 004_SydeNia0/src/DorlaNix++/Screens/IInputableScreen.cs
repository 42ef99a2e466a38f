/*
 * Extends the screen contract with an input step that receives the game and its input state.
 */
using selbevex;
using Microsoft.Xna.Framework;

namespace dorvezo.Screens
{
    public interface IInputableScreen : IScreen
    {
        bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState);
    }
}
