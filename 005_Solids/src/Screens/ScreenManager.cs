/*
 * Keeps one shared list of screens and drives it once per frame. AddScreen queues new screens,
 * which join the list at the start of Update. Removals from Update, Draw, input handling or the
 * removal helpers are queued and applied at the end of Update, so the list never changes while it
 * is being iterated. Only the last input screen in the list gets input and is marked active.
 */
namespace selbevex.Screens
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;

    public static class ScreenManager
    {
        static List<IScreen> screens = new List<IScreen>();
        static List<IScreen> addscreens = new List<IScreen>();
        static List<IScreen> removescreens = new List<IScreen>();
        static StateAwareInputState inputState = new StateAwareInputState();

        public static void Update(GameTime gameTime, SelbevexCoreGame game)
        {
            ScreenManager.inputState.BeginUpdate();
            // Screens queued since the last frame join here, so a screen added during this loop
            // waits one frame.
            ScreenManager.screens.AddRange(ScreenManager.addscreens);
            ScreenManager.addscreens.Clear();

            foreach (var screen in ScreenManager.screens)
            {
                if (screen.Update(gameTime, game))
                    ScreenManager.removescreens.Add(screen);
            }

            // Alt held while Enter is pressed this frame toggles full screen, whichever screen has
            // input.
            if(ScreenManager.inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && ScreenManager.inputState.IsKeyboardKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Enter))
            {
                game.ToggleFullScreen();
            }

            if (ScreenManager.screens.Any(x => x is IInputableScreen))
            {
                // For example, if a menu was added after a game screen, only the menu gets input
                // and the game screen goes inactive.
                IInputableScreen inputScreen = (IInputableScreen)ScreenManager.screens.Last(x => x is IInputableScreen);
                inputScreen.IsActive = true;
                foreach(var scr in ScreenManager.screens.Where(y => y != inputScreen))
                {
                    scr.IsActive = false;
                }
                if (inputScreen.UpdateInput(gameTime, game, ScreenManager.inputState))
                    ScreenManager.removescreens.Add(inputScreen);
            }

            // A screen queued twice causes no problem, because List.Remove returns false when the
            // item is already gone.
            foreach (var screen in ScreenManager.removescreens)
            {
                ScreenManager.screens.Remove(screen);
            }

            ScreenManager.removescreens.Clear();

            ScreenManager.inputState.EndUpdate();
        }

        internal static T GetScreenOfType<T>() where T : IScreen
        {
            return (T)ScreenManager.screens.FirstOrDefault(x => (x is T));
        }

        public static void Draw(GameTime gameTime, SelbevexCoreGame game)
        {

            foreach (var screen in ScreenManager.screens)
            {
                // A true result queues removal, but the removal only happens at the end of the
                // next Update.
                if (screen.Draw(gameTime, game))
                    ScreenManager.removescreens.Add(screen);
            }
        }

        public static void AddScreen(IScreen screen)
        {
            ScreenManager.addscreens.Add(screen);
        }

        public static void RemoveScreenScreensOfType<T>() where T : IScreen
        {
            ScreenManager.removescreens.AddRange(ScreenManager.screens.Where(x => (x is T)));
        }

        public static void RemoveAllMenus()
        {
            RemoveScreenScreensOfType<ContextMenu>();
            RemoveScreenScreensOfType<FullScreenMenu>();
        }
    }
}
