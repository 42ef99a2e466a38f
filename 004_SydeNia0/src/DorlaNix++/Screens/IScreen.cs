using selbevex;
using Microsoft.Xna.Framework;

namespace dorvezo.Screens
{
    public interface IScreen
    {
        bool Update(GameTime gameTime, Game1 game);

        bool Draw(GameTime gameTime, Game1 game);
    }
}
