/*
 * Defines the options menu. A list of setting rows is built by Items, and Open shows those rows in
 * one of two layouts. Each toggle row reads its checkbox state through a delegate and, when
 * chosen, flips one boolean on either the shared game.Settings or the per-user game.UserSettings
 * and then calls DoSaveSettings. Rows with no Action and no GetCheckBox act as section headers or
 * spacers. In Mac-menu mode, Open shows a tabbed window whose tabs rebuild their lists through
 * factories. Otherwise it appends two rows that lead to the display submenus and shows everything
 * full screen.
 */
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace selbevex.Screens.Menus
{
    public class MainOptions
    {
        /// <summary>
        /// Items returns a new list on every call, so callers can append to it without changing the
        /// rows another caller or tab gets. The game's settings objects are read only inside the
        /// lambdas, so checkbox values come from the moment each delegate runs, not from when the
        /// list was built.
        /// </summary>
        public static List<ContextMenu.ContextMenuModel.MenuItem> Items(SelbevexCoreGame game, SequencerScreen sequencerScreen) => new List<ContextMenu.ContextMenuModel.MenuItem>
        {
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    // This header row has neither Action nor GetCheckBox, and the leading spaces
                    // on the toggle rows below set them off visually under it.
                    Text = "Global Settings",
                    SubText = "These settings are persistent between users",
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Loop Song",
                    SubText = "Do songs auto loop to the start on finish?",
                    GetCheckBox = () => game.Settings.LoopSong,
                    Action = () =>
                    {
                        // Every toggle follows the same two steps: invert the flag, then call
                        // DoSaveSettings. The save comes after the flip so that the new value is
                        // the one saved.
                        game.Settings.LoopSong = !game.Settings.LoopSong;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Preload Loops",
                    SubText = "Better perf after loading song at cost of memory and load time",
                    GetCheckBox = () => game.Settings.PreloadLoops,
                    Action = () =>
                    {
                        // Toggled on the shared game.Settings object, so the change applies to
                        // every user, as the header above states.
                        game.Settings.PreloadLoops = !game.Settings.PreloadLoops;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Decode Cache",
                    SubText = "Reduce Load times at the cost of disk space",
                    GetCheckBox = () => game.Settings.DecodeCache,
                    Action = () =>
                    {
                        game.Settings.DecodeCache = !game.Settings.DecodeCache;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "",
                    SubText = "",
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Per User Settings",
                    SubText = "These settings are unique to each user",
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Remember Song",
                    SubText = "Load last saved song when opening selbevex",
                    GetCheckBox = () => game.UserSettings.RememberSong,
                    Action = () =>
                    {
                        // From this header on, the toggles write to game.UserSettings instead of
                        // game.Settings, which matches the "Per User Settings" header.
                        game.UserSettings.RememberSong = !game.UserSettings.RememberSong;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Alerts Boop",
                    SubText = "Do the toast notifications make a boop noise?",
                    GetCheckBox = () => game.UserSettings.MakeBoops,
                    Action = () =>
                    {
                        game.UserSettings.MakeBoops = !game.UserSettings.MakeBoops;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Collapse Similar Menus",
                    SubText = "Group similar menu options together that can be navigated with direction presses",
                    GetCheckBox = () => game.UserSettings.CollapsableMenus,
                    Action = () =>
                    {
                        // CollapsableMenus only changes a stored flag here. No menu that is
                        // already open is rebuilt by this action.
                        game.UserSettings.CollapsableMenus = !game.UserSettings.CollapsableMenus;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Swap WASD/Cursors",
                    SubText = "Move with WASD? Scroll with Cursors?",
                    GetCheckBox = () => game.UserSettings.SwapWASD,
                    Action = () =>
                    {
                        // Like every toggle, this one saves right away. A setting that changes how
                        // keys map still takes effect only where other code reads SwapWASD.
                        game.UserSettings.SwapWASD = !game.UserSettings.SwapWASD;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Speed Menu mouse trigger",
                    SubText = "Should moving the mouse to bottom of screen trigger speed menu?",
                    GetCheckBox = () => game.UserSettings.SpeedMenuOnMouse,
                    Action = () =>
                    {
                        game.UserSettings.SpeedMenuOnMouse = !game.UserSettings.SpeedMenuOnMouse;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Looping Audition",
                    SubText = "Should a loop loop if the audition is looping the loop",
                    GetCheckBox = () => game.UserSettings.LoopAudition,
                    Action = () =>
                    {
                        // LoopAudition and AuditionOnSelect are separate flags, each toggled and
                        // saved independently of the other.
                        game.UserSettings.LoopAudition = !game.UserSettings.LoopAudition;
                        game.DoSaveSettings();
                    },
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "     Audition on select",
                    SubText = "Whether a loop audition as soon as its selected or not.",
                    GetCheckBox = () => game.UserSettings.AuditionOnSelect,
                    Action = () =>
                    {
                        game.UserSettings.AuditionOnSelect = !game.UserSettings.AuditionOnSelect;
                        game.DoSaveSettings();
                    },
                },
        };

        /// <summary>
        /// sequencerScreen may be null here, for example when reached from a MainMenu that was
        /// opened without a screen. The Mac branch therefore checks it before use, and the
        /// full-screen branch passes it through unchanged.
        /// </summary>
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen)
        {

            // The list is built before the branch. In the Mac branch it fills the window's first
            // view, and in the other branch it is extended with two submenu rows.
            var options = Items(game, sequencerScreen);
            // The Mac-menu check goes through the static SelbevexCoreGame.GameShortCut rather than
            // the game parameter. Its other conditions need a mouse-mode screen with a selected
            // Mac menu header.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen != null && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                // The window opens directly beneath the selected menu header: same X, and Y moved
                // down by the header's height. For example, a header at Y 0 with height 24 puts
                // the window at Y 24.
                ScreenManager.AddScreen(new ContextWindow(game.Assets, new ContextMenu.ContextMenuModel
                {
                    ContextMenuItems = options,
                    Position = new Vector2(sequencerScreen.SelectedMacMenuPos.X,
                                            sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height),
                    MacStyle = true
                }, new List<ContextWindow.GetNewMenuModel>
                {
                    new ContextWindow.GetNewMenuModel(() => new ContextMenu.ContextMenuModel
                    {
                        ContextMenuItems =  Items(game, sequencerScreen),
                        TabTitle = "Main"
                    }),
                    new ContextWindow.GetNewMenuModel(() => new ContextMenu.ContextMenuModel
                    {
                        ContextMenuItems =  DisplayOptions.Items(game),
                        TabTitle = "Display"
                    }),
                    new ContextWindow.GetNewMenuModel(() => new ContextMenu.ContextMenuModel
                    {
                        ContextMenuItems =  AutomationDisplayOptions.Items(game),
                        TabTitle = "Playback Display"
                    })
                },
                "Options"));
            }
            else
            {
                // In the full-screen layout, the two display menus become extra rows at the bottom
                // of the same list and are not shown as tabs.
                options.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>
            {
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    // ActionWithPosition passes along the position it receives, and
                    // GoesToFurtherMenu is set, so DisplayOptions.Open gets a place to open its
                    // own menu from.
                    MMText = "Display",
                    Text = "Display Options",
                    SubText = "Control how selbevex behaves",
                    ActionWithPosition = (ps) => DisplayOptions.Open(game, sequencerScreen, ps),
                    GoesToFurtherMenu = true
                },
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Playback Display",
                    SubText = "How the auto and tfx look see",
                    GoesToFurtherMenu = true,
                    ActionWithPosition = (ps) =>
                    {
                        // Playback Display uses the same pattern as Display Options and hands the
                        // received position to AutomationDisplayOptions.Open.
                        AutomationDisplayOptions.Open(game, sequencerScreen, ps);
                    },
                },
            });
                // Both the toggle rows and the two added submenu rows end up in this single
                // full-screen menu.
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
                {
                    MenuItems = options
                }));
            }
        }
    }
}
