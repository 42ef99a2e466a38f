/*
 * Shows the local songs of one library folder as a full-screen menu, newest first, and each song
 * opens a per-song file submenu. The local library is refreshed first and, when the session is
 * authenticated, a full sync starts after the menu is pushed.
 */
using System;
using System.Linq;
using ContextMenu;
using selbevex;
using BriroLin;

namespace dorvezo.Screens.Menus
{
    public class CloudFolder
    {
        public static void Open(Game1 game, ExtendedSpriteBatch spriteBatch, StateAwareInputState inputState, string path = "")
        {
            game.Library.RefreshLocal();

            // Items come from GetMenuItems, a delegate, so LocalSongs is filtered whenever the
            // menu calls it. Path "" matches songs whose Folder is null or empty; other paths
            // compare case-insensitively, so "Completed" matches a Folder of "completed".
            var menu = new FullScreenMenu.MenuModel()
                           {
                               GetMenuItems =
                                   () => game.Library.LocalSongs.Where(x => (path == "" && x.Folder == null) || (x.Folder != null && x.Folder.ToLower() == path.ToLower()))
                                       .OrderByDescending(x => x.LastModified).Select(x =>
                                               new ContextMenu.ContextMenuModel.MenuItem()
                                                   {
                                                       Text = x.Name,
                                                       SubText = x.Author + " BPM:" + x.BPM + ", " + x.SongLengthTimeSpan,
                                                       Action =
                                                           () => FileSubMenu.Open(game, x, inputState, spriteBatch, path)
                                                   }).ToList()

                           };

            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, menu));

            // The sync starts only for an authenticated ValleVio session, after the menu is
            // already on screen.
            if (game.ValleVio.Authenticated)
            {
                game.Library.FullSync(game.ValleVio.AccessToken, game, false);
            }
        }



    }
}
