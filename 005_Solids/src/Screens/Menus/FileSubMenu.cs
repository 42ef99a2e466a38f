/*
 * Builds a context menu of file actions for one song and sends each choice on to a dialog or a
 * second menu that loads, renames, copies, moves or removes the song file. Each menu item's lambda
 * captures the song's file system path, the folder the song is in and the onComplete callback.
 * Move and Copy open a follow-up menu anchored at the clicked item, listing only the folders other
 * than the current one. Deleting and moving both wait for a confirmation dialog, and deleting
 * moves the file into the "trashcan" folder.
 */
using Selbevex;
using static selbevex.Screens.ContextMenu;
using selbevex.Helpers;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace selbevex.Screens.Menus
{
    /// <summary>
    /// Static helpers only; the class keeps no state between calls, so everything a later step
    /// needs is captured in the menu and dialog lambdas.
    /// </summary>
    public class FileSubMenu
    {
        /// <summary>
        /// The menu position is chosen in order of precedence: the screen centre, then the mouse
        /// position when the mouse is active, then an explicit pos, which overrides both. For
        /// example, a mouse at (200, 12) gives (200, 30), but a pos of (50, 50) gives (50, 50).
        /// </summary>
        public static void Open(SelbevexCoreGame game, SongData song, StateAwareInputState inputState, string path, Action onComplete, Vector2? pos = null, bool macMode = false)
        {
            Vector2 position = new Vector2(game.rightEdge / 2, game.bottomEdge / 2);
            if (inputState.MouseActive)
            {
                position = inputState.CurrentState.MouseStatePosition;
                // Keeps a mouse-placed menu from opening above y = 30.
                if (position.Y < 30)
                {
                    position = new Vector2(position.X, 30);
                }
            }
            if(pos != null)
            {
                position = pos.Value;
            }

            // Rename and Delete close this menu when chosen. Move and Copy keep it open and
            // receive the clicked item's rectangle through ActionWithPosition, so their submenu
            // can be placed beside it.
            var songInfo = new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
            {
                Position = position,
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Open Song",
                        Action = () =>
                        {
                            // Open Song closes every menu itself rather than using CloseOnAction,
                            // then reports completion.
                            SongData.LoadSong(song.FileSystemPath, game);
                            ScreenManager.RemoveAllMenus();
                            onComplete();
                        },
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Rename Song",
                        Action = () => RenameSong(song.FileSystemPath, game, path, onComplete),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Delete Song",
                        Action = () => DeleteSong(song.FileSystemPath, game, onComplete),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Move Song",
                        ActionWithPosition = (r) => MoveSong(song.FileSystemPath, game, path, onComplete, r),
                        CloseOnAction = false,
                        GoesToFurtherMenu = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Copy Song",
                        ActionWithPosition = (r) => CopySong(song.FileSystemPath, game, path, onComplete, r),
                        CloseOnAction = false,
                        GoesToFurtherMenu = true,
                    }
                },
                MacStyle = macMode,
            });

            ScreenManager.AddScreen(songInfo);
        }

        /// <summary>
        /// A rename is done as a save-as under the new name followed by deleting the old file.
        /// onComplete runs as soon as the name dialog is pushed, not after the user confirms it.
        /// </summary>
        private static void RenameSong(string songFileSystemPath, SelbevexCoreGame game, string demos, Action onComplete)
        {
            var song = SongData.GetSong(songFileSystemPath);
            // The old file is deleted only from the dialog's OK path, after the renamed copy has
            // been saved, so cancelling leaves the original untouched.
            CloudSaveAs(song, game, demos, () => File.Delete(songFileSystemPath));
            onComplete();
        }

        /// <summary>
        /// Adds one item for each folder other than the current one, with "" standing for My Songs.
        /// For example, path "Shared" offers My Songs, Completed and Received, while any other
        /// folder name offers all four.
        /// </summary>
        private static void CopySong(string songFileSystemPath, SelbevexCoreGame game, string path, Action onComplete, Rectangle rectangle)
        {
            Vector2 position = rectangle.TopRight();
            var options = new List<ContextMenu.ContextMenuModel.MenuItem>();
            if (path != "") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Copy to My Songs", Action = () => DoCopySong(songFileSystemPath, game, "", onComplete), CloseOnAction = true });
            if (path != "Completed") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Copy to Completed", Action = () => DoCopySong(songFileSystemPath, game, "Completed", onComplete), CloseOnAction = true });
            if (path != "Shared") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Copy to Shared", Action = () => DoCopySong(songFileSystemPath, game, "Shared", onComplete), CloseOnAction = true });
            if (path != "Received") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Copy to Received", Action = () => DoCopySong(songFileSystemPath, game, "Received", onComplete), CloseOnAction = true });

            var songInfo = new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
            {
                ContextMenuItems = options,
                Position = position,
            });
            ScreenManager.AddScreen(songInfo);
        }

        /// <summary>
        /// Builds the same folder list as CopySong, but each choice leads to a confirmation dialog
        /// before anything is moved.
        /// </summary>
        private static void MoveSong(string songFileSystemPath, SelbevexCoreGame game, string path, Action onComplete, Rectangle rectangle)
        {
            Vector2 position = new Vector2(game.rightEdge / 2, game.bottomEdge / 2);
            var options = new List<ContextMenu.ContextMenuModel.MenuItem>();
            if (path != "") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Move to My Songs", Action = () => ConfirmMoveSong(songFileSystemPath, game, "", onComplete), CloseOnAction = true });
            if (path != "Completed") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Move to Completed", Action = () => ConfirmMoveSong(songFileSystemPath, game, "Completed", onComplete), CloseOnAction = true });
            if (path != "Shared") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Move to Shared", Action = () => ConfirmMoveSong(songFileSystemPath, game, "Shared", onComplete), CloseOnAction = true });
            if (path != "Received") options.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Move to Received", Action = () => ConfirmMoveSong(songFileSystemPath, game, "Received", onComplete), CloseOnAction = true });
            var songInfo = new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
            {
                ContextMenuItems = options,
                Position = rectangle.TopRight(),
            });
            ScreenManager.AddScreen(songInfo);
        }

        /// <summary>
        /// The song is given a fresh Guid before saving, so the copy written to the target folder
        /// does not carry the original's UID.
        /// </summary>
        private static void DoCopySong(string songFileSystemPath, SelbevexCoreGame game, string demos, Action onComplete)
        {
            var song = SongData.GetSong(songFileSystemPath);
            song.UID = Guid.NewGuid();
            MenuActions.CloudSave(game, song, demos);
            onComplete();
        }

        /// <summary>
        /// The OK action does not erase the file; it moves it into the "trashcan" folder.
        /// onComplete runs only on confirmation, and cancelling only writes a debug line.
        /// </summary>
        public static void DeleteSong(string path, SelbevexCoreGame game, Action onComplete)
        {
            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams
            {
                Title = "Really remove song?",
                Body = @"There is no undo for this action
Are you really sure you want to remove it?",
                OkayAction = () =>
                {
                    SongData.MoveSong(path, "trashcan");
                    onComplete();
                },
                CancelAction = () => Debug.WriteLine("Cancel")
            }));
        }
        /// <summary>
        /// onComplete runs only after OK, once SongData.MoveSong has moved the file into newPath.
        /// </summary>
        public static void ConfirmMoveSong(string path, SelbevexCoreGame game, string newPath, Action onComplete)
        {
            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams
            {
                Title = "Really move song?",
                Body = @"There is no undo for this action
Are you really sure you want to move it?",
                OkayAction = () =>
                {
                    SongData.MoveSong(path, newPath);
                    onComplete();
                },
                CancelAction = () => Debug.WriteLine("Cancel")
            }));
        }

        /// <summary>
        /// Unlike DeleteSong, this removes the file from disk at once with no dialog. It then
        /// blocks until the local library has been refreshed, so the refreshed list no longer
        /// contains the file, before alerting and closing menus.
        /// </summary>
        public static void ActuallyDeleteSong(SelbevexCoreGame game, string path)
        {
            File.Delete(path);
            game.Library.RefreshLocal().GetAwaiter().GetResult();
            game.EZSetAlert("Song deleted", "", AlertTypes.disk);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Prompts for a name, prefilled with the song's current name. On OK it mutates the passed
        /// SongData by giving it a new UID and the entered name, saves it locally, and then runs
        /// onSaved.
        /// </summary>
        public static void CloudSaveAs(SongData song, SelbevexCoreGame game, string path, Action onSaved = null)
        {
            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams
            {
                Title = "Chose song name",
                Body = "Enter a name for your song",
                StringOkayAction = (name) =>
                {
                    song.UID = Guid.NewGuid();
                    song.Name = name;
                    SelbevexCoreGame.GameShortCut.Library.SaveLocal(song, true);
                    // onSaved runs before the blocking refresh, so the deletion of the old file
                    // during a rename is already reflected in the refreshed library.
                    onSaved?.Invoke();
                    SelbevexCoreGame.GameShortCut.Library.RefreshLocal().GetAwaiter().GetResult();
                },
                CancelAction = () =>
                {
                    Debug.WriteLine("Cancelled");
                },
                StringPlaceHolder = "Type song name...",
                StringStarter = song.Name
            }));
        }
    }
}
