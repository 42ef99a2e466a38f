/*
 * Builds the library menu. For an authenticated session it lists five folder entries, each opening
 * CloudFolder with a folder name, where an empty name stands for unsorted songs. Without
 * authentication the list stays empty, but the menu is still pushed. Any exception while building
 * or pushing is turned into an alert instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ContextMenu;
using selbevex;
using dorvezo.AudioEngine;
using BriroLin;
using SolmeTro.Async;

namespace dorvezo.Screens.Menus
{
    public class CloudMenu
    {
        public static void Open(Game1 game, ExtendedSpriteBatch spriteBatch, StateAwareInputState inputState,
                                string path = "")
        {
            try
            {
                var list = new List<ContextMenu.ContextMenuModel.MenuItem>();
                // The folder names passed below are the exact strings that FileSubMenu's copy and
                // move menus compare against.
                if (game.ValleVio.Authenticated)
                {
                    // My Songs passes no path, so CloudFolder uses its default "" and shows songs
                    // with no folder.
                    list.Add(new ContextMenu.ContextMenuModel.MenuItem()
                        {
                            Text = "My Songs",
                            SubText = "Browse your unsorted songs",
                            Action = () => CloudFolder.Open(game, spriteBatch, inputState)
                        });
                    list.Add(new ContextMenu.ContextMenuModel.MenuItem()
                        {
                            Text = "Completed Songs",
                            SubText = "Browse your completed songs",
                            Action = () => CloudFolder.Open(game, spriteBatch, inputState, "Completed")
                        });
                    list.Add(new ContextMenu.ContextMenuModel.MenuItem()
                        {
                            Text = "Shared Songs",
                            SubText = "Browse songs shared with others",
                            Action = () => CloudFolder.Open(game, spriteBatch, inputState, "Shared")
                        });
                    list.Add(new ContextMenu.ContextMenuModel.MenuItem()
                        {
                            Text = "Received Songs",
                            SubText = "Browse songs received from others",
                            Action = () => CloudFolder.Open(game, spriteBatch, inputState, "Received")
                        });
                    list.Add(new ContextMenu.ContextMenuModel.MenuItem()
                        {
                            Text = "Demo Songs",
                            SubText = "Browse songs built to show off selbevex",
                            Action = () => CloudFolder.Open(game, spriteBatch, inputState, "Demos")
                        });

                }
                    // Built outside the if, so an unauthenticated user gets an empty full-screen
                    // menu rather than nothing.
                    var menu = new FullScreenMenu.MenuModel() { MenuItems = list };
                    ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, menu));

            }
            catch (Exception e)
            {
                // Only the exception message reaches the user, as an exclamation alert; the caller
                // sees a normal return.
                game.EZSetAlert("failed to list cloud files", e.Message, AlertTypes.exclamation);
            }
        }
    }
}
