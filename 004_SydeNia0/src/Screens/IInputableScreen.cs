/*
 * A screen that also receives per-frame input through a StateAwareInputState.
 */
using Microsoft.Xna.Framework;

namespace selbevex.Screens
{
    public interface IInputableScreen:IScreen
    {
        bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState);

    }
}
