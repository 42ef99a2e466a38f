/*
 * Offers the four visualisation modes as a radio-style menu. An entry is checked when
 * game.Settings.VizMode equals its mode, and choosing it assigns that mode and saves settings. The
 * list is built inside Open and shown either beside the parent menu as a MacStyle context menu or
 * as a full-screen menu.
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
    public class VizDisplayOptions
    {

        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle positionOfParentMenu)
        {
            // Each action assigns a mode rather than inverting a flag, so choosing the entry that
            // is already checked leaves the mode as it is. At most one entry appears checked at a
            // time.
            List<ContextMenuModel.MenuItem> menu = new List<ContextMenuModel.MenuItem>
            {

                 new ContextMenuModel.MenuItem()
                 {
                     Text = "WaveForm",
                     SubText="Pre selbevex 3.0 style",
                     GetCheckBox = ()=> game.Settings.VizMode==SequencerScreen.VizDisplayMode.WaveFormMirror,
                     Action = () =>
                     {
                         game.Settings.VizMode = SequencerScreen.VizDisplayMode.WaveFormMirror;
                         game.DoSaveSettings();
                     }
                 },
                 new ContextMenuModel.MenuItem()
                 {
                     Text = "Reactive",
                     SubText="Frequency Reactive",
                     GetCheckBox = ()=> game.Settings.VizMode==SequencerScreen.VizDisplayMode.FFTMirror,
                     Action = () =>
                     {
                         game.Settings.VizMode = SequencerScreen.VizDisplayMode.FFTMirror;
                         game.DoSaveSettings();
                     }
                 },
                 new ContextMenuModel.MenuItem()
                 {
                     Text = "Reactive Ring",
                     SubText="Frequency Reactive in a ring!",
                     GetCheckBox = ()=> game.Settings.VizMode==SequencerScreen.VizDisplayMode.CircurlarFFT,
                     Action = () =>
                     {
                         game.Settings.VizMode = SequencerScreen.VizDisplayMode.CircurlarFFT;
                         game.DoSaveSettings();
                     }
                 },
                 new ContextMenuModel.MenuItem()
                 {
                     Text = "Animated",
                     SubText="All of the above",
                     GetCheckBox = ()=> game.Settings.VizMode==SequencerScreen.VizDisplayMode.Animated,
                     Action = () =>
                     {
                         game.Settings.VizMode = SequencerScreen.VizDisplayMode.Animated;
                         game.DoSaveSettings();
                     }
                 }
            };
            

            // The small context menu needs MacMenus on, mouse mode and a selected top menu;
            // otherwise a full-screen menu is used.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                // Its origin is the parent's right edge and top; e.g. a parent at (10, 20) with
                // width 150 gives (160, 20).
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
