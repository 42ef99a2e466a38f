/*
 * Builds the top-level menu entries and shows them as a full-screen menu. Open first ends song
 * playback, then asks Options for the "fat" variant. Options can also be called directly with
 * isFatMenu false, in which case it returns a differently composed list. Each item's action opens
 * a further menu and passes along the game, input state and sequencer screen it was given, so
 * sequencerScreen may be null all the way down.
 */
using Selbevex;
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using Discord;
using selbevex.Helpers;

namespace selbevex.Screens.Menus
{
    public class MainMenu
    {
        public static void Open(SelbevexCoreGame game, StateAwareInputState inputState, SequencerScreen sequencerScreen = null)
        {
            // DoSongEnd runs before the menu screen is added, so the song is ended by the time the
            // menu appears.
            game.MasterSong.DoSongEnd();

            ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
            {
                MenuItems = Options(game, inputState, sequencerScreen, true)
            }));
        }

        /// <summary>
        /// Both variants return seven items. The fat variant gives Song Options, Mode, Library,
        /// Main Options, Cloud Connections, Get More Packs and Help. The other variant drops
        /// Library and adds Edit after Song Options. The Song Options item exists in both, but with
        /// a different SubText.
        /// </summary>
        public static List<ContextMenu.ContextMenuModel.MenuItem> Options(SelbevexCoreGame game, StateAwareInputState inputState, SequencerScreen sequencerScreen = null, bool isFatMenu = false)
        {
            var options = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // The two Song Options items differ only in SubText, and their lambdas capture
            // isFatMenu, so SongOptionsMenu learns which variant it was opened from.
            if (!isFatMenu) options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                MMText = "File",
                Text = "Song Options",
                SubText = "Set BPM, Timestretch and other such options",
                Action = () => SongOptionsMenu.Open(game, sequencerScreen, inputState, isFatMenu),
            });
            if (isFatMenu) options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                MMText = "File",
                Text = "Song Options",
                SubText = "Save, load and song properties",
                Action = () => SongOptionsMenu.Open(game, sequencerScreen, inputState, isFatMenu),
            });
            // Edit is offered only in the non-fat list and passes isFatMenu, which is always false
            // at this point.
            if (!isFatMenu) options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                MMText = "Edit",
                Text = "Edit",
                SubText = "Handy dandy edit tools",
                Action = () => EditMenu.Open(game, sequencerScreen, inputState, isFatMenu),
            });

            options.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                MMText = "Mode",
                Text = "Mode",
                SubText = "Select Edit Mode",
                Action = () => ModeMenu.Open(game, sequencerScreen, inputState),
            });

            if (isFatMenu)
            {
                // Library is the one fat-only item without an MMText, and it opens CloudMenu with
                // an empty string as its last argument.
                options.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Library",
                    SubText = "Manage Your Songs",
                    Action = () => CloudMenu.Open(game, inputState, sequencerScreen, ""),
                });
            }

            // These four items are appended in every variant and always come last, in this order.
            options.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>
            {
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    MMText = "Options",
                    Text = "Main Options",
                    SubText = "Control how selbevex behaves",
                    Action = () => MainOptions.Open(game, sequencerScreen),
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    MMText = "Cloud",
                    Text = "Cloud Connections",
                    SubText = "Manage selbevex central, discord etc",
                    Action = () => CloudConnectionsMenu.Open(game, inputState, sequencerScreen),
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    MMText = "Store",
                    Text = "Get More Packs",
                    SubText = "Need more sounds? Here they be!",
                    Action = () => MenuActions.GetPacks(game, sequencerScreen)
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    MMText = "Help",
                    Text = "Help",
                    SubText = "We are your own personal Obi Wan",
                    Action = () => MenuActions.ShowHelpMenu(game, inputState, sequencerScreen)
                },
            });

            return options;
        }
    }
}
