/*
 * Opens the connections menu with entries in a fixed order. First comes an entry that opens the
 * chat invite in the browser. Next is either a register or an unregister entry for the chat
 * account, and last a log-in or log-out entry for the ValleVio account. Which entries appear is
 * decided once, when Open runs, from DiscordUserName and ValleVio.UserName. The list is shown as a
 * MacStyle context menu under the selected top menu, or as a full-screen menu.
 */
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace selbevex.Screens.Menus
{
        public class CloudConnectionsMenu
    {
        public static void Open(SelbevexCoreGame game, StateAwareInputState inputState, SequencerScreen sequencerScreen = null)
        {
            var discordUrl = "https://chat.example/invite";
            var contextMenu = new List<ContextMenuModel.MenuItem>();

            #region Open Discord
            contextMenu.Add(new ContextMenuModel.MenuItem()
            {
                Text = "Open selbevex Discord channel",
                Action = () =>
                {
                    selbevex.Helpers.GeneralHelpers.OpenBrowser(discordUrl);
                },
                CloseOnAction = true
            });
            #endregion

            // A null, empty or whitespace-only DiscordUserName counts as not registered.
            if (string.IsNullOrWhiteSpace(game.UserSettings.DiscordUserName))
            {

                // A new key is generated and stored on DiscordManager every time the menu opens
                // while unregistered, so the subtext and the dialog below both show this opening's
                // key.
                game.DiscordManager.RegKey = game.DiscordManager.GenerateRegKey();

                var subtext = "Message \"!register\" and then use key: \"" + game.DiscordManager.RegKey + "\"";


                contextMenu.AddRange(new List<ContextMenuModel.MenuItem>()
                {
                    new ContextMenuModel.MenuItem()
                    {
                        // Enabled is given DiscordConnected as it stands when the menu is built,
                        // not through a delegate, so a connection made while the menu is open does
                        // not change it.
                        Text = "Register Discord User",
                        SubText = subtext,
                        Action = () =>
                        {
                            // RegisterMode is set before the dialog is shown and is cleared only
                            // by the dialog's OkayAction, so it stays on until the user confirms
                            // the dialog.
                            game.DiscordManager.RegisterMode = true;
                            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams()
                            {
                                Title = "Register with discord",
                                Body = "Enable extra features in discord like !shareogg and !whois. "
                                + "\r\nJust go to the e3-discord-pairing channel in the selbevex channel"
                                + "\r\nand type: "
                                + "\r\n\r\n\r\n!register " + game.DiscordManager.RegKey + ""
                                + "\r\n\r\nwhile this dialog is open.\r\n",
                                OkayAction = () =>
                                {

                                    game.DiscordManager.RegisterMode = false;
                                }
                            }));
                        },
                        CloseOnAction = true,
                        Enabled = game.DiscordConnected
                    }
                });
            }
            else
            {

                contextMenu.AddRange(new List<ContextMenuModel.MenuItem>()
                {
                    new ContextMenuModel.MenuItem()
                    {

                        Text = "Unregister Discord",
                        SubText = "Remove your current discord user",
                        Action = () =>
                        {
                            // With the stored name cleared, the next opening of this menu offers
                            // registration again.
                            game.UserSettings.DiscordUserName = null;
                            game.DoSaveSettings();
                        },
                        CloseOnAction = true,
                        Enabled = game.DiscordConnected
                    }
                });
            }


            #region login/out

            // Exactly one account item is added: log out when ValleVio.UserName is non-blank, log
            // in otherwise.
            contextMenu.AddRange(new List<ContextMenuModel.MenuItem>()
            {
                !string.IsNullOrWhiteSpace(game.ValleVio.UserName)
                ? new ContextMenuModel.MenuItem()
                {
                    Text = "Log out of selbevex central",
                    SubText="Why would you do this?",
                    Action = () =>
                    {
                        MenuActions.OnlyDoIfNoUnsavedChangesOrUserConfirms(game, () =>
                        {

                            MenuActions.LogOutOfValleVio(game, sequencerScreen);
                        });
                    },
                    CloseOnAction = true
                }
                : new ContextMenuModel.MenuItem()
                {
                    Text = "Log in to selbevex central",
                    SubText="Unlock the full potential of selbevex",
                    Action = () =>
                    {
                        // sequencerScreen defaults to null, so ?. skips LoggedIn when no sequencer
                        // screen was passed.
                        MenuActions.LogInToValleVio(game, ()=>sequencerScreen?.LoggedIn(game));
                    },
                    CloseOnAction = true
                }
            });

            #endregion

            // Unlike the option menus, this test checks sequencerScreen for null first, because
            // the parameter is optional.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen != null && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                // The menu drops down from the selected top menu: X is its left edge and Y its
                // bottom, e.g. a menu box at (40, 0) with height 24 gives (40, 24).
                var centerX = sequencerScreen.SelectedMacMenuPos.X;
                var bottomOfMenuY = sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height;
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenuModel()
                {
                    ContextMenuItems = contextMenu,
                    Position = new Vector2(centerX, bottomOfMenuY),
                    MacStyle = true
                }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel()
                {
                    MenuItems = contextMenu
                }));
            }


        }
    }
}
