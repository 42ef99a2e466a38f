/*
 * Shows the general-behaviour options as a full-screen menu of four boolean toggles backed by
 * game.Settings. Each item reads its flag through GetCheckBox. When chosen, it inverts that flag
 * and calls game.DoSaveSettings at once, so the settings object is the only state and every change
 * is persisted on the click that made it.
 */
using System.Collections.Generic;
using ContextMenu;
using selbevex;
using BriroLin;

namespace dorvezo.Screens.Menus
{
    /// <summary>
    /// Declares no fields; Open is its only member.
    /// </summary>
    public class MainOptions
    {
        /// <summary>
        /// Takes no input state because none of these items opens a dialog or a nested menu; every
        /// action completes inside the click.
        /// </summary>
        public static void Open(Game1 game, ExtendedSpriteBatch spriteBatch)
        {
            // The list order is the order shown. Each getter and its toggle must name the same
            // setting, or the check mark would show one flag while the click changes another.
            var menu = new FullScreenMenu.MenuModel()
                       {
                           MenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
                                       {
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   // Each item's getter is evaluated on demand, so the
                                                   // tick mirrors game.Settings at the moment the menu
                                                   // asks.
                                                   Text = "Remember Song",
                                                   SubText = "Load last saved song when opening selbevex",
                                                   GetCheckBox = () => game.Settings.RememberSong,
                                                   Action = () =>
                                                            {
                                                                // Inverting rather than assigning true lets the same
                                                                // item both enable and disable the option.
                                                                game.Settings.RememberSong =
                                                                    !game.Settings.RememberSong;
                                                                // Called after the flip so that the saved settings
                                                                // include the new value.
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Alerts Boop",
                                                   SubText = "Do the toast notifications make a boop noise?",
                                                   GetCheckBox = () => game.Settings.MakeBoops,
                                                   Action = () =>
                                                            {
                                                                // The same flip-then-save pair as above, applied to
                                                                // MakeBoops.
                                                                game.Settings.MakeBoops = !game.Settings.MakeBoops;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Loop Song",
                                                   SubText = "Do songs auto loop to the start on finish?",
                                                   GetCheckBox = () => game.Settings.LoopSong,
                                                   Action = () =>
                                                            {
                                                                // LoopSong is a global setting in game.Settings,
                                                                // separate from the per-song TimeStretch and
                                                                // Normalize flags that SongOptionsMenu sets on
                                                                // MasterSong.
                                                                game.Settings.LoopSong = !game.Settings.LoopSong;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Swap WASD/Cursors",
                                                   SubText = "Move with WASD? Scroll with Cursors?",
                                                   GetCheckBox = () => game.Settings.SwapWASD,
                                                   Action = () =>
                                                            {
                                                                // Flips SwapWASD and saves; only the stored flag
                                                                // changes here.
                                                                game.Settings.SwapWASD = !game.Settings.SwapWASD;
                                                                game.DoSaveSettings();
                                                            }
                                               }
                                       }
                       };

            // Pushes the menu and returns; the toggles run later from the menu's own input
            // handling.
            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, menu));
        }
    }
}
