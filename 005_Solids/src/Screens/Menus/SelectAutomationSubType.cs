/*
 * Shows a menu for picking which automation lane the sequencer should edit: Volume, Echo, Red or
 * Blue. Each choice sets the sequencer's requested mode to the automation editor, records the
 * chosen lane as an index in CurrentAutomationEdit, and removes all open menus. As with other
 * sequencer menus, it opens as a Mac-style context menu beside the parent item when Mac menus are
 * enabled, the sequencer is in mouse mode and a Mac menu is selected; otherwise it opens
 * full-screen.
 */
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using static selbevex.Screens.ContextMenu.ContextMenuModel;

namespace selbevex.Screens.Menus
{
    public class SelectAutomationSubType
    {
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle parentPosition)
        {
            // The song is ended as soon as the menu opens, before the user has picked anything.
            game.MasterSong.DoSongEnd();
            List<MenuItem> items = new List<MenuItem>();
            // Display order differs from the index each entry sets: Volume is 0, Red is 1, Blue is
            // 2 and Echo is 3.
            items.AddRange(new List<MenuItem>()
            {
                new MenuItem()
            {
                    Text = "Volume",
                    Action = () =>
                    {
                        // Only the requested mode is set here, so the sequencer itself decides
                        // when to switch into the editor.
                        sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                        sequencerScreen.CurrentAutomationEdit = 0;
                        // Every open menu is removed, including the parent that opened this one,
                        // not just this menu.
                        ScreenManager.RemoveAllMenus();
                    },
                    CloseOnAction = true
                },
                 new MenuItem()
                {
                    Text = "Echo",
                    Action = () =>
                    {
                        sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                        sequencerScreen.CurrentAutomationEdit = 3;
                        ScreenManager.RemoveAllMenus();
                    },
                    CloseOnAction = true
                },
                    new MenuItem()
                {
                    Text = "Red",
                    Action = () =>
                    {
                        sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                        sequencerScreen.CurrentAutomationEdit = 1;
                        ScreenManager.RemoveAllMenus();
                    },
                    CloseOnAction = true
                },
                        new MenuItem()
                {
                    Text = "Blue",
                    Action = () =>
                    {
                        sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                        sequencerScreen.CurrentAutomationEdit = 2;
                        ScreenManager.RemoveAllMenus();
                    },
                    CloseOnAction = true
                    }
            });
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenuModel()
                {
                    ContextMenuItems = items,
                    Position = new Vector2(parentPosition.Right, parentPosition.Y),
                    MacStyle = true
                }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel
                {
                    MenuItems = items
                }));
            }

        }
    }
}
