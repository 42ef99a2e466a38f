/*
 * Builds the per-song context menu for the song library and the chain of screens its entries open.
 * Open pushes a ContextMenu whose items call the private helpers; Rename, Copy, Move and Delete
 * each push a further screen, such as a name dialog, a destination menu or a confirmation dialog,
 * and the file work runs only in those screens' callbacks once the user accepts. The `path`
 * argument names the folder the song is in, with "" standing for My Files, and the copy and move
 * menus use it to leave out the song's own folder. Most write paths end by blocking on
 * Library.RefreshLocal through GetAwaiter().GetResult(), so the local listing is rebuilt before
 * the callback returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ContextMenu;
using selbevex;
using dorvezo.AudioEngine;
using BriroLin;
using Microsoft.Xna.Framework;

namespace dorvezo.Screens.Menus
{
    /// <summary>
    /// Stateless holder of static menu builders; every piece of state a callback needs is captured
    /// in its lambda when the menu is built.
    /// </summary>
    public class FileSubMenu
    {
        /// <summary>
        /// Opens the song's context menu at `pos`, or at the screen centre when no position is
        /// given. The `song` object is only used for its FileSystemPath, which each item captures;
        /// `inputState` is not read here.
        /// </summary>
        public static void Open(Game1 game, SongData song, StateAwareInputState inputState, ExtendedSpriteBatch spriteBatch, string path, Vector2? pos = null)
        {

            // Default anchor is half of each screen edge, e.g. edges 1280 and 720 give (640, 360).
            var MenuPos = new Vector2(game.rightEdge / 2, game.bottomEdge / 2);
            // A caller-supplied position replaces the centred default.
            if (pos != null) MenuPos = pos.Value;


            var model = new ContextMenu.ContextMenuModel()
                            {
                                Position = MenuPos,
                                ContextMenuItems =
                                    new List<ContextMenu.ContextMenuModel.MenuItem>()
                                        {
                                            new ContextMenu.ContextMenuModel.MenuItem()
                                                {
                                                    // Unlike the other items this one does not set
                                                    // CloseOnAction, so its action closes the menus
                                                    // itself with RemoveAllMenus after loading.
                                                    Text = "Open Song",
                                                    Action = () =>
                                                                 {
                                                                     // Loading comes first, so the song is handed to the
                                                                     // game before the menu stack is cleared and the
                                                                     // library listing is refreshed.
                                                                     SongData.LoadSong(song.FileSystemPath,game);
                                                                     ScreenManager.RemoveAllMenus();
                                                                     game.Library.RefreshLocal();
                                                                    

                                                                 }
                                                },
                                            new ContextMenu.ContextMenuModel.MenuItem()
                                                {
                                                    Text = "Rename Song",
                                                    Action = () => RenameSong(song.FileSystemPath, game, spriteBatch, path),
                                                    CloseOnAction = true
                                                },
                                                new ContextMenu.ContextMenuModel.MenuItem()
                                                {
                                                    Text = "Delete Song",
                                                    Action = () => DeleteSong(song.FileSystemPath, game, spriteBatch),
                                                    CloseOnAction = true
                                                },
                                                new ContextMenu.ContextMenuModel.MenuItem()
                                                {
                                                    Text = "Move Song",
                                                    Action = () => MoveSong(song.FileSystemPath, game, path, spriteBatch),
                                                    CloseOnAction = true
                                                },
                                                 new ContextMenu.ContextMenuModel.MenuItem()
                                                {
                                                    Text = "Copy Song",
                                                    Action = () => CopySong(song.FileSystemPath, game, path, spriteBatch),
                                                    CloseOnAction = true
                                                },

                                        }
                            };

            // The menu draws with the caller's sprite batch and the game's shared assets.
            var submenu = new ContextMenu.ContextMenu(spriteBatch, game.Assets, model);

            // Pushing the screen is all Open does; nothing happens to the song until an item is
            // chosen.
            ScreenManager.AddScreen(submenu);
        }

        /// <summary>
        /// Asks for a new name in a text dialog prefilled with the current name, then saves the
        /// song under that name and removes the old file.
        /// </summary>
        private static void RenameSong(string songFileSystemPath, Game1 game, ExtendedSpriteBatch spriteBatch, string demos)
        {
            // The song is read from disk when the item is chosen, not when the menu was opened, so
            // the dialog starts from the file's current contents.
            var song = SongData.GetSong(songFileSystemPath);
            ScreenManager.AddScreen(new DialogScreen(spriteBatch, game, new DialogScreen.DialogParams()
            {
                Title = "Chose song name",
                Body = "Enter a name for your song",
                StringOkayAction = (name) =>
                {
                    // The renamed song gets a fresh Guid and its new name before it is saved as a
                    // local song.
                    song.UID = Guid.NewGuid();
                    song.Name = name;
                    Game1.GameShortCut.Library.SaveLocal(song, true);
                    // The old file is deleted only after SaveLocal returns; if the save throws,
                    // this line is not reached and the original file stays on disk.
                    File.Delete(songFileSystemPath);
                    // Blocks until the library has been rescanned, so the renamed entry replaces
                    // the old one in the listing before the dialog callback ends.
                    Game1.GameShortCut.Library.RefreshLocal().GetAwaiter().GetResult();
                },
                CancelAction = () => System.Diagnostics.Debug.WriteLine("Cancelled"),
                StringPlaceHolder = "Type song name...",
                StringStarter = song.Name,
            }));
        }

        /// <summary>
        /// Shows a menu of copy destinations built from the five known folders, leaving out the one
        /// that matches `path`. For example, path "Shared" gives four entries: My Files, Completed,
        /// Received and Demos; a path matching none of the five shows all five.
        /// </summary>
        private static void CopySong(string songFileSystemPath, Game1 game, string path, ExtendedSpriteBatch spriteBatch)
        {
            var newpos = new Vector2(game.rightEdge / 2, game.bottomEdge / 2);
            var buttons = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // An empty string stands for the My Files root, so this entry is hidden when the song
            // is already there.
            if (path != "")buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Copy to My Files",
                    Action = () => DoCopySong(songFileSystemPath, game, "", spriteBatch),
                    CloseOnAction = true
                });
            // Each destination captures its own folder name as a literal, so choosing it calls
            // DoCopySong with exactly that string.
            if (path != "Completed") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Copy to Completed",
                    Action = () => DoCopySong(songFileSystemPath, game, "Completed", spriteBatch),
                    CloseOnAction = true
                });
            if (path != "Shared") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Copy to Shared",
                    Action = () => DoCopySong(songFileSystemPath, game, "Shared", spriteBatch),
                    CloseOnAction = true
                });
            if (path != "Received") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Copy to Received",
                    Action = () => DoCopySong(songFileSystemPath, game, "Received", spriteBatch),
                    CloseOnAction = true
                });
            if (path != "Demos") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Copy to Demos",
                    Action = () => DoCopySong(songFileSystemPath, game, "Demos", spriteBatch),
                    CloseOnAction = true
                });

            // The destination menu is always centred, whatever position the first menu used.
            var confirmmenu = new ContextMenu.ContextMenu(spriteBatch, game.Assets,
                                                          new ContextMenu.ContextMenuModel()
                                                              {
                                                                  ContextMenuItems = buttons,
                                                                  Position =
                                                                      new Vector2(game.rightEdge / 2,
                                                                                  game.bottomEdge / 2)
                                                              });

            // The first menu closes when this entry is chosen because of its CloseOnAction, so
            // this menu appears on its own.
            ScreenManager.AddScreen(confirmmenu);
        }

        /// <summary>
        /// Same destination filtering as CopySong, but each entry leads to a confirmation dialog
        /// instead of straight to a name dialog.
        /// </summary>
        private static void MoveSong(string songFileSystemPath, Game1 game, string path, ExtendedSpriteBatch spriteBatch)
        {
            var newpos = new Vector2(game.rightEdge / 2, game.bottomEdge / 2);
            var buttons = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // Empty string again means My Files; this destination is passed to SongData.MoveSong
            // as the new folder.
            if (path != "") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move to My Files",
                    Action = () => ConfirmMoveSong(songFileSystemPath, game, "", spriteBatch),
                    CloseOnAction = true
                });
            // Choosing a destination only opens ConfirmMoveSong; the file is moved only if that
            // dialog is accepted.
            if (path != "Completed") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move to Completed",
                    Action = () => ConfirmMoveSong(songFileSystemPath, game, "Completed", spriteBatch),
                    CloseOnAction = true
                });
            if (path != "Shared") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move to Shared",
                    Action = () => ConfirmMoveSong(songFileSystemPath, game, "Shared", spriteBatch),
                    CloseOnAction = true
                });
            if (path != "Received") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move to Received",
                    Action = () => ConfirmMoveSong(songFileSystemPath, game, "Received", spriteBatch),
                    CloseOnAction = true
                });
            if (path != "Demos") buttons.Add(
                new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move to Demos",
                    Action = () => ConfirmMoveSong(songFileSystemPath, game, "Demos", spriteBatch),
                    CloseOnAction = true
                });

            // Centred destination menu, built the same way as the copy menu.
            var confirmmenu = new ContextMenu.ContextMenu(spriteBatch, game.Assets,
                                                          new ContextMenu.ContextMenuModel()
                                                              {
                                                                  ContextMenuItems = buttons,
                                                                  Position =
                                                                      new Vector2(game.rightEdge / 2,
                                                                                  game.bottomEdge / 2)
                                                              });

            // Pushing this menu is the last step; the move itself waits for the user's choice and
            // confirmation.
            ScreenManager.AddScreen(confirmmenu);
        }

        /// <summary>
        /// Reads the song again from disk and hands it to CloudSaveAs with the destination folder.
        /// CloudSaveAs only pushes a naming dialog, and the copy is saved later in that dialog's
        /// callback, which runs its own refresh.
        /// </summary>
        private static void DoCopySong(string songFileSystemPath, Game1 game, string demos, ExtendedSpriteBatch spriteBatch)
        {
            var song = SongData.GetSong(songFileSystemPath);
            CloudSaveAs(song, game, demos, spriteBatch);
            // Blocking refresh of the local library once CloudSaveAs has returned.
            game.Library.RefreshLocal().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asks for confirmation and, on OK, passes the song to SongData.MoveSong with "trashcan"
        /// as the destination instead of deleting the file.
        /// </summary>
        public static void DeleteSong(string path, Game1 game, ExtendedSpriteBatch spriteBatch)
        {
            var confirmmenu = new DialogScreen(spriteBatch, game,
                                               new DialogScreen.DialogParams()
                                                   {
                                                       Title = "Really remove song?",
                                                       Body = "There is no undo for this action\r\nAre you really sure you want to remove it?",
                                                       OkayAction = () => SongData.MoveSong(path, "trashcan"),
                                                       CancelAction =
                                                           () =>
                                                           System.Diagnostics.Debug.WriteLine("Cancel")


                                                   });
            ScreenManager.AddScreen(confirmmenu);
        }
        /// <summary>
        /// Confirmation step for a move; `path` is the song's current file and `newPath` the
        /// destination folder name chosen in MoveSong.
        /// </summary>
        public static void ConfirmMoveSong(string path,Game1 game,string newPath, ExtendedSpriteBatch spriteBatch)
        {
            var confirmmenu = new DialogScreen(spriteBatch, game,
                                               new DialogScreen.DialogParams()
                                               {
                                                   Title = "Really move song?",
                                                   Body = "There is no undo for this action\r\nAre you really sure you want to move it?",
                                                   OkayAction = () => SongData.MoveSong(path, newPath),
                                                   CancelAction =
                                                       () =>
                                                       System.Diagnostics.Debug.WriteLine("Cancel")


                                               });
            ScreenManager.AddScreen(confirmmenu);
        }

        /// <summary>
        /// Removes the song file from disk with no confirmation, then updates the listing, tells
        /// the user and clears the menus.
        /// </summary>
        public static void ActuallyDeleteSong(Game1 game, string path)
        {
            // File.Delete throws for an invalid path or a locked file, and in that case none of
            // the later steps run.
            File.Delete(path);
            // The refresh finishes before the alert is shown, so the listing no longer holds the
            // song when the message appears.
            game.Library.RefreshLocal().GetAwaiter().GetResult();
            game.EZSetAlert("Song deleted", "", AlertTypes.disk);
            // All open menus are closed, including the one the song was chosen from.
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Saves a copy of `song` into folder `path` under a name the user types; the dialog is
        /// prefilled with the current name.
        /// </summary>
        public static void CloudSaveAs(SongData song, Game1 game, string path, ExtendedSpriteBatch spriteBatch)
        {
            

                ScreenManager.AddScreen(new DialogScreen(spriteBatch, game, new DialogScreen.DialogParams() {Title = "Chose song name",
                                                                                                               Body = "Enter a name for your song",
                                                                                                               StringOkayAction = (name) =>
                                                                                                                                      {
                                                                                                                                          // The copy gets a new Guid, the typed name and the
                                                                                                                                          // target folder, and the in-memory SongData is
                                                                                                                                          // changed in place before it is saved. Unlike
                                                                                                                                          // RenameSong, no file is deleted, so the source song
                                                                                                                                          // stays where it was.
                                                                                                                                          song.UID = Guid.NewGuid();
                                                                                                                                          song.Name = name;
                                                                                                                                          song.Folder = path;
                                                                                                                                          Game1.GameShortCut.Library.SaveLocal(song, true);
                                                                                                                                          // Blocking refresh so the new copy is in the library
                                                                                                                                          // listing when the dialog closes.
                                                                                                                                          Game1.GameShortCut.Library.RefreshLocal()
                                                                                                                                               .GetAwaiter()
                                                                                                                                               .GetResult();
                                                                                                                                      },
                                                                                                               CancelAction =
                                                                                                                   () =>
                                                                                                                       {
                                                                                                                           // Cancelling only logs; the song object is not
                                                                                                                           // changed, since all the assignments are inside the
                                                                                                                           // OK callback.
                                                                                                                           System.Diagnostics.Debug.WriteLine("Cancelled");
                                                                                                                       },
                                                                                                               StringPlaceHolder =
                                                                                                                   "Type song name...",
                                                                                                               StringStarter = song.Name,
                                                                                                               

                                }));
            
        }
    }

}
