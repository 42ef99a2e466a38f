/*
 * Keeps the stack of active screens. Update first merges screens queued by AddScreen, then updates
 * every screen, then gives input only to the topmost IInputableScreen. Any screen whose Update or
 * UpdateInput returns true is removed at the end of that same Update. Adds and removals are queued
 * so screens can request them during iteration, as LoadingSplashScreen does from its Update.
 */
using selbevex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BriroLin;
using System.Collections.Generic;
using System.Linq;

namespace dorvezo.Screens
{
    public static class ScreenManager
    {
        static List<IScreen> screens = new List<IScreen>();
        static List<IScreen> addscreens = new List<IScreen>();
        static List<IScreen> removescreens = new List<IScreen>();

        static StateAwareInputState inputState = new StateAwareInputState();
        static bool isLicensesOk = false;

        public static void Update(GameTime gameTime, Game1 game)
        {
            inputState.BeginUpdate();

            screens.AddRange(addscreens);
            addscreens.Clear();

            foreach (var screen in screens)
            {
                if (screen.Update(gameTime, game))
                {
                    removescreens.Add(screen);
                }
            }

            // Only the last inputable screen in the list receives input, so a newly added one
            // takes input away from those beneath it.
            if (screens.Any(x => x is IInputableScreen))
            {
                var lastScreen = (IInputableScreen)screens.Last(x => x is IInputableScreen);

                if (lastScreen.UpdateInput(gameTime, game, inputState))
                {
                    removescreens.Add(lastScreen);
                }
            }

            foreach (var removeScreen in removescreens)
            {
                screens.Remove(removeScreen);
            }
            removescreens.Clear();

            inputState.EndUpdate();
        }

        /// <summary>
        /// Screens are drawn in list order, so later ones paint on top. A true result from Draw
        /// only queues the screen, and it is removed during the next Update.
        /// </summary>
        public static void Draw(GameTime gameTime, Game1 game)
        {
            foreach (var screen in screens)
            {
                if (screen.Draw(gameTime, game))
                {
                    removescreens.Add(screen);
                }
            }
        }

        public static void AddScreen(IScreen screen)
        {
            addscreens.Add(screen);
        }

        /// <summary>
        /// Like additions, this removal is deferred until the end of the next Update.
        /// </summary>
        public static void RemoveScreenScreensOfType<T>() where T : IScreen
        {
            removescreens.AddRange(screens.Where(x => x is T));
        }

        public static void RemoveAllMenus()
        {
            RemoveScreenScreensOfType<ContextMenu>();
            RemoveScreenScreensOfType<FullScreenMenu>();
        }
    }
}
