/*
 * Builds a menu with one entry per audio driver from AudioManager.AvailableDrivers. The entry
 * whose key matches game.Settings.AudioDriver is checked, and choosing an entry stores that key
 * and calls DoSaveSettings. The list is then shown either as a small MacStyle context menu beside
 * the parent menu or as a full-screen menu, depending on the MacMenus setting and the sequencer's
 * mouse state.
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
    public class AudioDriversMenu
    {
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle positionOfParentMenu)
        {
            List<ContextMenuModel.MenuItem> menu = new List<ContextMenuModel.MenuItem>();

            // Each driver adds one item, in the order AvailableDrivers yields them; with no
            // drivers the menu opens empty.
            foreach (var driver in selbevex.AudioEngine.AudioDrivers.AudioManager.AvailableDrivers)
            {

            // A foreach variable is fresh on each pass, so these lambdas capture this pass's
            // driver, and each item checks and stores its own key.
            var mi = new ContextMenuModel.MenuItem()
                {
                Text = driver.Key,
                SubText = "Show the green lines!",
                
                GetCheckBox = () => game.Settings.AudioDriver == driver.Key,
                Action = () =>
                {
                    game.Settings.AudioDriver = driver.Key;
                    game.DoSaveSettings();
                 
                }
                };
                menu.Add(mi);

            }

            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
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
