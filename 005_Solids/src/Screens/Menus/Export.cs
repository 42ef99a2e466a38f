/*
 * Builds the list of export and sharing actions for the current song and shows it as a menu. The
 * first two items render audio files, the next three share to Discord through a single
 * song-sharing channel looked up once here, and the last starts a YouTube upload behind a
 * confirmation dialog and a 20-minute cooldown. Each item's Enabled flag is computed once, when
 * the menu opens, from the game's connection state, the user settings and the song's file path.
 * The finished list then goes either to a Mac-style context menu beside the parent menu or to a
 * full-screen menu.
 */
using Discord.WebSocket;
using selbevex.Screens.Menus;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace selbevex.Screens.Menus
{
    public class Export
    {
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle positionOfParentMenu)
        {
            // Nothing in this method assigns isSaved after this line, so both mp3 items get
            // Enabled set to false whenever this menu is built.
            bool isSaved = false;

            var options = new List<ContextMenu.ContextMenuModel.MenuItem>();
            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Render ogg",
                SubText = "Save song in a format playable on most devices",
                Action = () => MenuActions.RenderChooseFileName(),
                CloseOnAction = true
            });
            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = isSaved,
                Text = "Render mp3",
                SubText = "Save song in a higher quality format playable on most devices",
                Action = () => MenuActions.RenderChooseFileNameMp3(),
                CloseOnAction = true
            });
            // The channel is looked up only when Discord is connected and a discriminator is set;
            // otherwise chan stays null. All three share items then stay disabled, and their
            // lambdas capture this same chan value.
            ISocketMessageChannel chan = null;
            if (game.DiscordConnected && !string.IsNullOrWhiteSpace(game.UserSettings.DiscordDiscriminator))
            {
                chan = game.DiscordManager.GetSongSharingChannel();
            }
            // The share items check DiscordUserName, while the lookup above checks
            // DiscordDiscriminator, so both settings must be non-blank for sharing to be enabled.
            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = chan != null && game.DiscordConnected && !string.IsNullOrWhiteSpace(game.UserSettings.DiscordUserName),
                Text = "Share ogg to discord",
                SubText = "Share ogg of song on discord",
                Action = () => game.DiscordManager.ShareOggToDiscord(chan),
                CloseOnAction = true
            });
            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = isSaved && chan != null && game.DiscordConnected && !string.IsNullOrWhiteSpace(game.UserSettings.DiscordUserName),
                Text = "Share mp3 to discord",
                SubText = "Share mp3 of song on discord",
                Action = () => game.DiscordManager.ShareMp3ToDiscord(chan),
                CloseOnAction = true
            });
            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = chan != null && game.DiscordConnected && !string.IsNullOrWhiteSpace(game.UserSettings.DiscordUserName),
                Text = "Share Song File to discord",
                SubText = "Share song on discord",
                Action = () => game.DiscordManager.ShareSongToDiscord(chan),
                CloseOnAction = true
            });
            // Upload is allowed when there has been no upload yet, or when at least 20 whole
            // minutes have passed. For example, a last upload at 12:00 gives 15 minutes at 12:15,
            // so the item is disabled; at 12:20 the gap is 20, which passes the >= test.
            var canUpload = !Settings.LastYoutubeUpload.HasValue || (DateTime.Now - Settings.LastYoutubeUpload.Value).TotalMinutes >= 20;
            // A song with no file system path cannot be uploaded, whatever the cooldown says,
            // because the path is what gets handed to the uploader.
            if (string.IsNullOrWhiteSpace(game.MasterSong.FileSystemPath))
            {
                canUpload = false;
            }

            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = canUpload,
                Text = "Export to SelbevexUploads YouTube",
                SubText = "Share an epic wizzy version of your song to youtube",
                Action = () =>
                {
                    // Choosing the item only opens the confirmation dialog. The upload itself runs
                    // from OkayAction, and cancelling just writes a debug line.
                    ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams
                    {
                        Title = "Sure you want to upload?",
                        Body = @"This option is for when you are sure your song is done. It
cannot be done more than once every 20 minutes, songs 
cannot be removed from the channel without contacting us and
it takes a while to happen. 

If you are sure, we CAN promise you that its REALLY COOL!

You will receive an ezmsg once the video has gone live.",
                        OkayAction = () =>
                        {
                            // The timestamp is set before the upload call, so the 20-minute
                            // cooldown starts even if that call does not complete.
                            Settings.LastYoutubeUpload = DateTime.Now;
                            game.ValleVio.YoutubeSong(game.MasterSong.FileSystemPath, game.ValleVio.AccessToken);
                        },
                        CancelAction = () => Debug.WriteLine("Cancel")
                    }));
                },
                CloseOnAction = true
            });

            // This branch reads sequencerScreen without a null check, so callers must pass a
            // non-null screen whenever Mac menus are on.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                // The submenu opens at the parent menu's right edge and top, so it sits beside the
                // parent rather than over it.
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel
                {
                    ContextMenuItems = options,
                    Position = new Vector2(positionOfParentMenu.Right, positionOfParentMenu.Y),
                    MacStyle = true
                }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
                {
                    MenuItems = options
                }));
            }

        }
    }
}
