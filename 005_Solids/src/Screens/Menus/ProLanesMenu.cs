/*
 * Shows the context menu for ProLanes automation lanes, acting on the points of the given
 * DummyChannelHolder through SequencerScreen methods. The caller decides through inSelectionArea
 * whether a selection exists, and that flag enables most of the items. The menu appears at the
 * mouse cursor in Mac-menu mouse mode, and full-screen otherwise.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using static selbevex.Screens.DialogScreen;

namespace selbevex.Screens.Menus
{
    public class ProLanesMenu
    {
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, StateAwareInputState inputState, bool inSelectionArea, DummyChannelHolder holder, bool hasCopyBuffer)
        {
            // Cut copies the points before clearing them; in the other order there would be
            // nothing left to copy. Paste ignores the selection and is enabled only when the
            // screen's copy buffer holds at least one point: a null buffer gives null through ?.,
            // and null > 0 is false.
            List<ContextMenu.ContextMenuModel.MenuItem> lanesMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
            {
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = inSelectionArea, Text = "Clear points", Action = () => sequencerScreen.ProLanesClearPoints(holder), CloseOnAction = true},
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = inSelectionArea, Text = "Cut points", Action = () => { sequencerScreen.ProLanesCopyPoints(holder); sequencerScreen.ProLanesClearPoints(holder); }, CloseOnAction = true},
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = inSelectionArea, Text = "Copy points", Action = () => sequencerScreen.ProLanesCopyPoints(holder), CloseOnAction = true},
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = sequencerScreen.ProLanesCopyBuffer?.Count > 0, Text = "Paste points", Action = () => sequencerScreen.ProLanesPastePoints(holder), CloseOnAction = true},
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = inSelectionArea, Text = "Set Trick", ActionWithPosition = (Rectangle r) => sequencerScreen.OpenProLanesTrickMenu(game, r), GoesToFurtherMenu = true},
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = inSelectionArea, Text = "Set Trick Speed", Action = null, GoesToFurtherMenu = true},
                new ContextMenu.ContextMenuModel.MenuItem{Enabled = inSelectionArea, Text = "Set Trick Shift", Action = null, GoesToFurtherMenu = true}
            };
            // Unlike the menu-bar menus, no selected menu entry is required here, since the
            // position is taken from the cursor.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel() { ContextMenuItems = lanesMenuItems, Position = sequencerScreen.CursorPosition(inputState), MacStyle = true }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel { MenuItems = lanesMenuItems }));
            }
        }
    }
}
