/*
 * Builds the display-settings page as a full-screen menu of seven on/off items and pushes it onto
 * the screen manager. Each item pairs a GetCheckBox delegate, which reads one boolean from
 * game.Settings, with an Action that inverts that same boolean and then persists all settings
 * through game.DoSaveSettings. The menu model holds only closures over game, so the state lives in
 * game.Settings, and any screen that reads those flags sees the change once the action has run.
 */
using System.Collections.Generic;
using ContextMenu;
using selbevex;
using BriroLin;

namespace dorvezo.Screens.Menus
{
    /// <summary>
    /// Holder for the static Open entry point; it declares no fields.
    /// </summary>
    public class DisplayOptions
    {
        /// <summary>
        /// Reached from the main menu's Display Options item. The closures dereference
        /// game.Settings when they are invoked, not when they are built, so game must still be
        /// valid while the menu is on screen.
        /// </summary>
        public static void Open(Game1 game, ExtendedSpriteBatch spriteBatch)
        {
            // Items appear in list order and all seven follow the same read, flip and save
            // pattern. To add an option, add one more MenuItem whose getter and toggle both name
            // the same setting.
            var menu = new FullScreenMenu.MenuModel()
                       {
                           MenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
                                       {
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   // GetCheckBox is a delegate rather than a stored
                                                   // bool, so whenever the menu invokes it the check
                                                   // mark reflects the current setting, including
                                                   // changes made elsewhere.
                                                   Text = "Full Screen",
                                                   SubText = "Block out the haters? And Excel?",
                                                   GetCheckBox = () => game.Settings.FullScreen,
                                                   Action = () =>
                                                            {
                                                                // This flips the value rather than setting it, so
                                                                // clicking twice returns FullScreen to its starting
                                                                // value.
                                                                game.Settings.FullScreen = !game.Settings.FullScreen;
                                                                // Saving inside every action persists each click at
                                                                // once; two clicks write the settings twice and end
                                                                // where they began.
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Frequency Vis",
                                                   SubText = "On is frequency based but more taxing on CPU",
                                                   GetCheckBox = () => game.Settings.FFTVis,
                                                   Action = () =>
                                                            {
                                                                // Inverts FFTVis; the getter above reads the same
                                                                // property, so the check mark and the stored value
                                                                // stay in step.
                                                                game.Settings.FFTVis = !game.Settings.FFTVis;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Show Loop Names",
                                                   SubText = "More info or prettier? You Decide",
                                                   GetCheckBox = () => game.Settings.ShowLoopNames,
                                                   Action = () =>
                                                            {
                                                                // ShowLoopNames and ShowSliceNumbers are separate
                                                                // flags; this toggle leaves the slice flag
                                                                // untouched.
                                                                game.Settings.ShowLoopNames = !game.Settings.ShowLoopNames;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Show Slice Numbers",
                                                   SubText = "Even less info?",
                                                   GetCheckBox = () => game.Settings.ShowSliceNumbers,
                                                   Action = () =>
                                                            {
                                                                // This is independent of ShowLoopNames, so all four
                                                                // on/off combinations of the two labels are
                                                                // possible.
                                                                game.Settings.ShowSliceNumbers = !game.Settings.ShowSliceNumbers;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Show automation in playback",
                                                   SubText = "More detail, more CPU usage",
                                                   GetCheckBox = () => game.Settings.ShowAutomationInPlayback,
                                                   Action = () =>
                                                            {
                                                                // Toggles ShowAutomationInPlayback, then saves, in
                                                                // the same order as the other items: change first,
                                                                // then persist, so the saved settings hold the new
                                                                // value.
                                                                game.Settings.ShowAutomationInPlayback = !game.Settings.ShowAutomationInPlayback;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Fat Automation Lines",
                                                   SubText = "Thicker lines in automation",
                                                   GetCheckBox = () => game.Settings.FatLines,
                                                   Action = () =>
                                                            {
                                                                // FatLines and PrettyLines are toggled
                                                                // independently. Nothing here clears one when the
                                                                // other is switched on, so both can be set at the
                                                                // same time.
                                                                game.Settings.FatLines = !game.Settings.FatLines;
                                                                game.DoSaveSettings();
                                                            }
                                               },
                                           new ContextMenu.ContextMenuModel.MenuItem()
                                               {
                                                   Text = "Pretty Fat Automation Lines",
                                                   SubText = "Pretty Thick lines in automation",
                                                   GetCheckBox = () => game.Settings.PrettyLines,
                                                   Action = () =>
                                                            {
                                                                // Flips PrettyLines only; see the FatLines item for
                                                                // how the two relate in this menu.
                                                                game.Settings.PrettyLines = !game.Settings.PrettyLines;
                                                                game.DoSaveSettings();
                                                            }
                                               }
                                       }
                       };

            // Hands the menu to ScreenManager and returns at once; the item actions run later,
            // when the user picks them.
            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, menu));
        }
    }
}
