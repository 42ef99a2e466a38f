/*
 * Shows the songs in one folder and starts library refreshes around that. A local refresh is
 * launched in the background first. Then either a full-screen list of local songs filtered by
 * folder and sorted newest first is opened, or a file dialog that loads the chosen song and resets
 * undo. If the ValleVio account is authenticated, a full library sync is started in the background
 * afterwards.
 */
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace selbevex.Screens.Menus
{
    public class CloudFolder
    {
        public static void Open(SelbevexCoreGame game, StateAwareInputState inputState,string path="",bool isFromFatMenu=false)
        {
            // The refresh is started but not awaited, so the menu opens at once and may first show
            // the songs as they were before it.
            Task.Factory.StartNew(game.Library.RefreshLocal, TaskCreationOptions.LongRunning);
            if (isFromFatMenu)
            {
                   
                // Items come from a delegate, so the list is rebuilt from LocalSongs whenever the
                // menu asks. An empty path selects songs with no folder; any other path matches
                // Folder without regard to case, e.g. "Completed" matches "completed".
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets,new  FullScreenMenu.MenuModel()
                {
                    GetMenuItems = ()=> game.Library.LocalSongs.Where(x => path == "" && x.Folder == null || x.Folder != null && x.Folder.ToLower() == path.ToLower()).OrderByDescending(x=>x.LastModified).Select(x =>
                    {
                        // The completion callback is formed from RefreshLocal(), so a refresh
                        // starts when the item is chosen, and calling the callback waits for that
                        // refresh to end.
                        return new ContextMenuModel.MenuItem()
                        {
                            Text = x.Name,
                            SubText = x.Author + " BPM:" + x.BPM + ", " + x.SongLengthTimeSpan,
                            Action = () => FileSubMenu.Open(game, x, inputState, path, game.Library.RefreshLocal().GetAwaiter().GetResult)
                        };
                    }).ToList()
                }));

            }
            else
            {
           


                ScreenManager.AddScreen(new FileDialogScreen(game, new FileDialogScreen.FileDialogParams()
                {
                    Path = path,
                    Title = "Choose song to open...",
                    SongOkayAction = (song) =>
                    {
                        SongData.LoadSong(song.FileSystemPath, game);

                        if (game.UserSettings.RememberSong)
                        {

                            game.UserSettings.RememberFileName = song.FileSystemPath;

                            game.DoSaveSettingsNew();

                        }
                        // Undo history is cleared before the new state is stored, so the loaded
                        // song becomes the first undo state.
                        ScreenManager.GetScreenOfType<SequencerScreen>().ClearUndo();
                        ScreenManager.GetScreenOfType<SequencerScreen>().StoreUndo(game);
                    },
                    RightClickAction = (song,istate,complete) =>
                    {
                            FileSubMenu.Open(game, song, istate, path,complete);
                    },
                    CanEdit = false,
                    StringPlaceHolder = "Select song to open",
                    CancelAction = ScreenManager.RemoveAllMenus,
                    CancelText = "Cancel",
                    OkayText = "Open Song"
                }));
            }



            if (game.ValleVio.Authenticated)
               Task.Factory.StartNew(()=> game.Library.FullSync(game.ValleVio.AccessToken,game));

             
        

        }
    }
}
