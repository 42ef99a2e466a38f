/*
 * Lists the automation-display toggles and opens them as a menu. Items builds a fresh list on each
 * call: a master switch for showing automation during playback, four colour switches that are
 * enabled only while that master is on, and a separate TFX switch. Every item reads its flag
 * through a delegate, so checkmarks and enabled state follow the current settings whenever the
 * menu asks. Every action inverts one flag and calls DoSaveSettings. Open picks the menu style
 * with the same three-part test as the other option menus.
 */
using static selbevex.Screens.ContextMenu;
using System;
using System.Collections.Generic;



using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

using Newtonsoft.Json;

namespace selbevex.Screens.Menus
{
    public class AutomationDisplayOptions
    {
        /// <summary>
        /// Feel free to duplicate this class and its related methods to modularize
        /// your own preferences for dialogs, the sequencer and the rest of the DAW!
        /// :)
        /// </summary>
        public static List<ContextMenuModel.MenuItem> Items(SelbevexCoreGame game)
        {
            // A new list is returned each time, so a caller that adds to or reorders it does not
            // change what later calls get.
            return new List<ContextMenuModel.MenuItem>()
            {
                new ContextMenuModel.MenuItem()
                {
                    Text = "Show automation in playback",
                    SubText="More detail, more CPU usage",
                    GetCheckBox = ()=> game.UserSettings.ShowAutomationInPlayback,
                    Action = () =>
                    {
                        // Turning the master off leaves the four colour flags as they were; they
                        // are only disabled, so their earlier choices come back when the master is
                        // switched on again.
                        game.UserSettings.ShowAutomationInPlayback = !game.UserSettings.ShowAutomationInPlayback;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    GetEnabled =() => game.UserSettings.ShowAutomationInPlayback,
                    Text = "      Show volume auto in playback",
                    SubText="Show the green lines!",
                    GetCheckBox = ()=> game.UserSettings.GreenAutomationInPlayback,
                    Action = () =>
                    {
                        // This colour item and the other three are indented with leading spaces in
                        // their Text, and their GetEnabled delegates tie all four to
                        // ShowAutomationInPlayback.
                        game.UserSettings.GreenAutomationInPlayback = !game.UserSettings.GreenAutomationInPlayback;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    GetEnabled =() => game.UserSettings.ShowAutomationInPlayback,
                    Text = "      Show blue auto in playback",
                    SubText="Show the blue lines!",
                    GetCheckBox = ()=> game.UserSettings.BlueAutomationInPlayback,
                    Action = () =>
                    {
                        game.UserSettings.BlueAutomationInPlayback = !game.UserSettings.BlueAutomationInPlayback;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    GetEnabled =() => game.UserSettings.ShowAutomationInPlayback,
                    Text = "      Show red auto in playback",
                    SubText="Show the red lines!",
                    GetCheckBox = ()=> game.UserSettings.RedAutomationInPlayback,
                    Action = () =>
                    {
                        game.UserSettings.RedAutomationInPlayback = !game.UserSettings.RedAutomationInPlayback;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    GetEnabled =() => game.UserSettings.ShowAutomationInPlayback,
                    Text = "      Show echo auto in playback",
                    SubText="Show the yellow lines!",
                    GetCheckBox = ()=> game.UserSettings.YellowAutomationInPlayback,
                    Action = () =>
                    {
                        game.UserSettings.YellowAutomationInPlayback = !game.UserSettings.YellowAutomationInPlayback;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "TFX During playback",
                    SubText="Show ALL the things",
                    GetCheckBox = ()=> game.UserSettings.ShowTFXDuringPlayback,
                    Action = () =>
                    {
                        // The TFX switch has no GetEnabled, so it can be changed whatever the
                        // master automation switch is set to.
                        game.UserSettings.ShowTFXDuringPlayback = !game.UserSettings.ShowTFXDuringPlayback;
                        game.DoSaveSettings();
                    }
                }

            };
        }




        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle positionOfParentMenu)
        {
            // The entries are built fresh for this opening from Items.
            var menu = Items(game);

            // The small context menu needs all three: MacMenus on, the sequencer in mouse mode and
            // a selected top menu; if any one is false the entries go to a full-screen menu.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                // The context menu is anchored at the parent menu's right edge and top, so it
                // opens beside the parent; for example, a parent at X=100, Y=40 with width 200
                // places it at (300, 40).
                var centerX = positionOfParentMenu.Right;
                var bottomOfMenuY = positionOfParentMenu.Y;
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenuModel()
                {
                    ContextMenuItems = menu,
                    Position = new Vector2(centerX, bottomOfMenuY),
                    MacStyle = true
                }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel()
                {
                    MenuItems = menu
                }));
            }




        }
    }
}
