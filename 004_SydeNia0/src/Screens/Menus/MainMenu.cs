/*
 * Assembles the top-level menu. It ends the current song, then lists entries that open another
 * menu (song options, library, main options, display options, cloud connections) or quit, and
 * pushes them as a full-screen menu. The optional sequencerScreen is forwarded only to the song
 * options and cloud connections menus, which use it for sequencer-dependent actions.
 */
using System;
using ContextMenu;
using selbevex;
using dorvezo.AudioEngine;
using BriroLin;
using System.Collections.Generic;

namespace dorvezo.Screens.Menus
{
    public class MainMenu
    {
        /// <summary>
        /// sequencerScreen defaults to null. In that case SongOptionsMenu omits its save, render
        /// and new-song items, and CloudConnectionsMenu's post-login callback does nothing.
        /// </summary>
        public static void Open(Game1 game, StateAwareInputState inputState, ExtendedSpriteBatch spriteBatch, SequencerScreen sequencerScreen = null)
        {
            // This is the same first call that SongOptionsMenu.Open makes, and it runs before any
            // menu item is built.
            game.MasterSong.DoSongEnd();

            // Song Options is added on its own and the remaining entries are appended after it, so
            // it is always the first item.
            var newmenuitems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            newmenuitems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                                 {
                                     Text = "Song Options",
                                     SubText = "Set BPM, Timestretch and other such options",
                                     Action = () => SongOptionsMenu.Open(game, spriteBatch, sequencerScreen)

                                 });
            newmenuitems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                                      {
                                         
                                          new ContextMenu.ContextMenuModel.MenuItem()
                                              {
                                                  // Each Action is a lambda, so the target menu is
                                                  // built only when its item is chosen, not when this
                                                  // menu opens.
                                                  Text = "Library", SubText = "Manage Your Songs",
                                                  Action = () => CloudMenu.Open(game, spriteBatch, inputState)
                                              },
                                          new ContextMenu.ContextMenuModel.MenuItem()
                                              {
                                                  Text = "Main Options", SubText = "Control how selbevex behaves",
                                                  Action = () => MainOptions.Open(game, spriteBatch)

                                              },
                                          new ContextMenu.ContextMenuModel.MenuItem()
                                              {
                                                  Text = "Display Options", SubText = "Control how selbevex behaves",
                                                  Action = () => DisplayOptions.Open(game, spriteBatch)

                                              },
                                          new ContextMenu.ContextMenuModel.MenuItem()
                                              {
                                                  Text = "Cloud Connections",
                                                  SubText = "Manage selbevex central, discord etc",
                                                  Action =() => CloudConnectionsMenu.Open(game, inputState, spriteBatch, sequencerScreen)
                                              },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                              {
                                                  Text = "Exit",
                                                  SubText = "Close selbevex and leave creativity behind",
                                                  Action = () => MenuActions.QuitGame(game)
                                              },


                                      });


            // The model gets a fixed list, unlike CloudFolder, which supplies its items through a
            // delegate.
            var menuModel =
                new FullScreenMenu.MenuModel()
                    {
                        MenuItems = newmenuitems
                    };

            // Hands the finished menu to ScreenManager; the entry actions above run only once this
            // screen is showing and an item is picked.
            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, menuModel));
        }

    }
}
