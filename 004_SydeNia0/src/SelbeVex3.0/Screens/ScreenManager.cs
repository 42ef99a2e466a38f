/*
 * Keeps a static list of screens that are updated and drawn in list order, so later screens are
 * drawn over earlier ones. Adds and removals go through the `addscreens` and `removescreens`
 * queues, so screens can request them while the list is being enumerated. Queued adds join at the
 * start of the next `Update`, and removals are applied at the end of `Update`, including those
 * requested during `Draw`. Each frame only the last `IInputableScreen` gets input and `IsActive`.
 */
using selbevex.Managers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.Screens
{
    public static class ScreenManager
    {
        private static List<IScreen> screens = new List<IScreen>();
        private static List<IScreen> addscreens = new List<IScreen>();
        private static List<IScreen> removescreens = new List<IScreen>();
        /// <summary>
        /// One shared input state; `BeginUpdate` and `EndUpdate` bracket every frame.
        /// </summary>
        private static StateAwareInputState inputState = new StateAwareInputState();

        public static void Update(GameTime gameTime, SelbevexCoreGame game)
        {
            inputState.BeginUpdate();

            // Screens queued during this frame's updates join on the next frame.
            screens.AddRange(addscreens);
            addscreens.Clear();

            foreach (IScreen screen in screens)
            {
                if (screen.Update(gameTime, game))
                {
                    removescreens.Add(screen);
                }
            }

            if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt))
            {
                if (inputState.IsKeyboardKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Enter))
                {
                    game.ToggleFullScreen();
                }
            }

            if (screens.Any(x => x is IInputableScreen))
            {
                // The last inputable screen in the list is the topmost; every other screen,
                // inputable or not, is marked inactive.
                IInputableScreen inputScreen = (IInputableScreen)screens.Last(x => x is IInputableScreen);
                inputScreen.IsActive = true;

                foreach (IScreen other in screens.Where(y => y != inputScreen))
                {
                    other.IsActive = false;
                }

                if (inputScreen.UpdateInput(gameTime, game, inputState))
                {
                    removescreens.Add(inputScreen);
                }
            }

            // Removes everything queued, whether by `Update`, `UpdateInput`, the previous `Draw`
            // or the removal helpers.
            foreach (IScreen item in removescreens)
                screens.Remove(item);
            removescreens.Clear();

            inputState.EndUpdate();
        }

        internal static T GetScreenOfType<T>() where T : IScreen
        {
            // Returns the first match, or the type's default (null for classes) when none exists.
            return (T)screens.FirstOrDefault(x => x is T);
        }

        public static void Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            //Draw each screen
            foreach (IScreen screen in screens)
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

        public static void RemoveScreenScreensOfType<T>() where T : IScreen
        {
            // Queues only screens already in the list; screens still waiting in `addscreens` are
            // not matched.
            removescreens.AddRange(screens.Where(x => x is T));
        }

        public static void RemoveAllMenus()
        {
            RemoveScreenScreensOfType<ContextMenu>();
            RemoveScreenScreensOfType<FullScreenMenu>();
        }
    }
}
