/*
 * Small static actions shared by the menus: central log-in and log-out, quitting, and saving the
 * current song into a folder.
 */
using selbevex;
using dorvezo.AudioEngine;

namespace dorvezo.Screens.Menus
{
    public static class MenuActions
    {
        public static void LogInToValleVio(Game1 game, System.Action action)
        {
            game.ValleVio.Login(action);
        }
        public static void LogOutOfValleVio(Game1 game)
        {
            // After logging out, clears the stored ECAccessToken and saves settings, so the token
            // no longer appears in the saved settings.
            game.ValleVio.LogOut();
            game.Settings.ECAccessToken = null;
            game.DoSaveSettings();
        }
        public static void QuitGame(Game1 game)
        {
            game.Exit();
        }
        public static void CloudSave(Game1 game,string path)
        {
            
                game.MasterSong.Folder = path;
                game.Library.SaveLocal(game.MasterSong, true);
                ScreenManager.RemoveAllMenus();
        }

    }
}
