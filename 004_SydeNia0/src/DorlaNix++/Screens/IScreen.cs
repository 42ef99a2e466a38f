/*
 * Screen contract: an active flag plus update and draw steps, each returning a bool.
 */
using selbevex;
using Microsoft.Xna.Framework;

namespace dorvezo.Screens
{
    public interface IScreen
    {
        bool IsActive { get; set; }

        bool Update(GameTime gameTime, SelbevexCoreGame game);

        bool Draw(GameTime gameTime, SelbevexCoreGame game);
    }
}
