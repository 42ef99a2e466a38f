/*
 * Shows the Mode menu, whose items switch the sequencer between editors by setting RequestedMode
 * on the screen rather than Mode itself. DoSongEnd runs first, as in the Edit and Song menus. The
 * automation entry depends on the song's UsingProAutomation flag. The menu appears as a Mac-style
 * drop-down under the selected menu-bar entry, or full-screen otherwise.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using static selbevex.Screens.DialogScreen;
using Microsoft.Xna.Framework;

namespace selbevex.Screens.Menus
{
    public class ModeMenu
    {
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, StateAwareInputState inputState)
        {
            game.MasterSong.DoSongEnd();
            var modeMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            modeMenuItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
            {
                new ContextMenu.ContextMenuModel.MenuItem { Text = "Loop Editor", Action = () => sequencerScreen.RequestedMode = SequencerMode.LoopEditor, CloseOnAction = true},
                new ContextMenu.ContextMenuModel.MenuItem { Text = "TFX Editor", Action = () => sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor, CloseOnAction = true}
            });
            // With ProLanes on, the item switches straight to ProLanes mode; otherwise Automation
            // Editor sets no mode and opens the SelectAutomationSubType menu at the clicked item's
            // rectangle.
            if (game.MasterSong.UsingProAutomation == true)
            {
                modeMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "ProLanes Editor", Action = () => sequencerScreen.RequestedMode = SequencerMode.ProLanes, CloseOnAction = true});
            }
            else
            {
                modeMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Automation Editor", ActionWithPosition = (Rectangle r) => SelectAutomationSubType.Open(game, sequencerScreen, r), GoesToFurtherMenu = true });
            }
            // The drop-down needs all three: the Mac-menus setting, mouse mode and a selected
            // menu-bar entry, whose bottom edge (Y + Height) becomes the menu's top.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel() { ContextMenuItems = modeMenuItems, Position = new Vector2(sequencerScreen.SelectedMacMenuPos.X,
                                                                    sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height), MacStyle = true }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel { MenuItems = modeMenuItems }));
            }

        }
    }
}
