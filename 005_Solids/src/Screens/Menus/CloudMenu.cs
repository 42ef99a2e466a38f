/*
 * Opens the cloud song browser. For an authenticated ValleVio account it lists five folder
 * entries, each opening CloudFolder in full-screen mode on one folder path. Without authentication
 * the list stays empty and an empty menu is still opened. Any exception raised while building or
 * showing the menu is reported as an alert and not rethrown.
 */
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.Screens.Menus
{
    public class CloudMenu
    {
        public static void Open(SelbevexCoreGame game, StateAwareInputState inputState, SequencerScreen sequencerScreen, string path = "")
        {

            try
            {
                var myOnlineSongs = new List<ContextMenuModel.MenuItem>();

                if (game.ValleVio.Authenticated)
                {




                    // "My Songs" passes an empty path, which CloudFolder treats as songs that have
                    // no folder.
                    myOnlineSongs.Add(new ContextMenuModel.MenuItem()
                    {
                        Text = "My Songs",
                        SubText = "Browse your unsorted songs",
                        Action = () => CloudFolder.Open(game, inputState, "", isFromFatMenu: true)
                    });

                    // The other folder names are passed as written; CloudFolder compares them with
                    // Folder without regard to case.
                    myOnlineSongs.Add(new ContextMenuModel.MenuItem()
                    {
                        Text = "Completed Songs",
                        SubText = "Browse your completed songs",
                        Action = () => CloudFolder.Open(game, inputState, "Completed",true)
                    });

                    myOnlineSongs.Add(new ContextMenuModel.MenuItem()
                    {
                        Text = "Shared Songs",
                        SubText = "Browse songs shared with others",
                        Action = () => CloudFolder.Open(game, inputState, "Shared",true)
                    });
                    myOnlineSongs.Add(new ContextMenuModel.MenuItem()
                    {
                        Text = "Received Songs",
                        SubText = "Browse songs received from others",
                        Action = () => CloudFolder.Open(game, inputState, "Received",true)
                    });
                    myOnlineSongs.Add(new ContextMenuModel.MenuItem()
                    {
                        Text = "Demo Songs",
                        SubText = "Browse songs built to show off selbevex",
                        Action = () => CloudFolder.Open(game, inputState, "Demos", true)
                    });
                }

                
                   

                // This model is used only in the full-screen branch; the context-menu branch reads
                // the same list directly.
                var menumodel = new FullScreenMenu.MenuModel()
                {
                    MenuItems = myOnlineSongs
                };

                // The small context menu is chosen only with MacMenus on, the sequencer in mouse
                // mode and a top menu selected.
                if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
                {
                    // The context menu is placed at the selected top menu's left edge and bottom
                    // edge, so it drops down below it.
                    var centerX = sequencerScreen.SelectedMacMenuPos.X;
                    var bottomOfMenuY = sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height;
                    ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenuModel()
                    {
                        ContextMenuItems = myOnlineSongs,
                        Position = new Vector2(centerX, bottomOfMenuY),
                        MacStyle = true
                    }));
                }
                else
                {
                    ScreenManager.AddScreen(new FullScreenMenu(game.Assets, menumodel));
                }
            
            }
            catch(Exception e)
            {
                // Only the exception's message reaches the user, under a fixed title.
                game.EZSetAlert("failed to list cloud files", e.Message, AlertTypes.exclamation);
            }
            
          
        }
    }
}
