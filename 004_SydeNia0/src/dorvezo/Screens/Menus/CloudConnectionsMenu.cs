/*
 * Builds the account-connections menu. When it opens, it chooses between a Discord register or
 * unregister entry and between a selbevex central log-in or log-out entry. The Discord choice
 * depends on whether game.Settings.DiscordUserName is blank; the central choice depends on
 * game.ValleVio.UserName. Both choices are made once while the list is built, so an entry's label
 * does not switch after its action runs; the menu must be reopened to show the other option.
 */
using ContextMenu;
using selbevex;
using BriroLin;
using System;
using System.Collections.Generic;

namespace dorvezo.Screens.Menus
{
    public class CloudConnectionsMenu
    {
        /// <summary>
        /// sequencerScreen is optional and is used only inside the log-in callback, through a
        /// null-conditional call.
        /// </summary>
        public static void Open(Game1 game,StateAwareInputState inputState, ExtendedSpriteBatch spriteBatch, SequencerScreen sequencerScreen = null)
        {
            var newmenuitems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            
            // IsNullOrWhiteSpace treats null, empty and blank names alike as not registered.
            if (string.IsNullOrWhiteSpace(game.Settings.DiscordUserName))
            {
                // A new key is generated on every open while unregistered, replacing any key from
                // an earlier open. The subtext below captures the key from this call.
                game.DiscordManager.RegKey = game.DiscordManager.GenerateRegKey();
                // With a key K, the subtext reads Message "!register" and then use key: "K". It is
                // a plain string, fixed when the item is built.
                var subtext = $"Message \"!register\" and then use key: \"{game.DiscordManager.RegKey}\"";
                newmenuitems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                                    {
                                        new ContextMenu.ContextMenuModel.MenuItem()
                                            {
                                                Text = "Register Discord User",
                                                SubText = subtext,
                                                GetCheckBox = () => game.DiscordManager.RegisterMode,
                                                Action = () =>
                                                    {
                                                        // Only flips RegisterMode; unlike the unregister
                                                        // action, nothing is saved to settings.
                                                        game.DiscordManager.RegisterMode = !game.DiscordManager.RegisterMode;
                                                    }
                                            }
                                    });
            }
            else
            {
                newmenuitems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                                    {
                                        new ContextMenu.ContextMenuModel.MenuItem()
                                            {
                                                Text = "Unregister Discord",
                                                SubText = "Remove your current discord user",
                                                Action = () =>
                                                    {
                                                        // Clearing the name and saving makes the next open
                                                        // of this menu take the register branch again.
                                                        game.Settings.DiscordUserName = null;
                                                        game.DoSaveSettings();
                                                    }
                                            }
                                    });
            }

            // Exactly one of the two central entries is added, and both set CloseOnAction.
            newmenuitems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                                      {
                                          !string.IsNullOrWhiteSpace(game.ValleVio.UserName)
                                              ? new ContextMenu.ContextMenuModel.MenuItem()
                                                    {
                                                        Text = "Log out of selbevex central",
                                                        SubText = "Why would you do this?",
                                                        Action = () => MenuActions.LogOutOfValleVio(game),
                                                        CloseOnAction = true
                                                    }
                                              : new ContextMenu.ContextMenuModel.MenuItem()
                                                    {
                                                        Text = "Log in to selbevex central",
                                                        SubText = "Unlock the full potential of selbevex",
                                                        Action = () => MenuActions.LogInToValleVio(game, () => sequencerScreen?.LoggedIn(game)),
                                                        CloseOnAction = true
                                                    }
                                          
                                      });
            

            // Uses a fixed list, so the labels chosen above stay as they are for the life of this
            // screen.
            var menuModel =
                new FullScreenMenu.MenuModel()
                    {
                        MenuItems = newmenuitems
                    };

            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, menuModel));
        }

    }
}
