/*
 * Builds and shows a menu with one "Template" entry per installed pack; choosing an entry replaces
 * the current song with a new one pre-filled with channels from that pack. Each entry first asks
 * about unsaved changes, then creates the song, adds two channels per channel type of the pack,
 * and resets the undo history to that state. The menu is a Mac-style context menu or a full-screen
 * menu, depending on user settings and the sequencer's state.
 */
using selbevex.Helpers;
using static selbevex.Screens.ContextMenu;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using static selbevex.Screens.ContextMenu.ContextMenuModel;

namespace selbevex.Screens.Menus
{
    public class NewTemplateMenu
    {
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle ppos, List<MenuItem> localSongOptions = null)
        {
            // The song is ended before any menu exists, so this happens even if the user then
            // closes the menu without choosing.
            game.MasterSong.DoSongEnd();
            List<MenuItem> items = new List<MenuItem>();
            // With no installed packs the list stays empty and an empty menu is still shown.
            foreach(var pack in game.NGPackStorage.InstalledPacks)
            {
                items.Add(new MenuItem()
                {
                    Text = pack.Name + " Template",
                    Action = () =>
                    {
                        // The new song is built only inside this callback, so if the user
                        // declines, the current song is left untouched.
                        MenuActions.OnlyDoIfNoUnsavedChangesOrUserConfirms(game, () =>
                        {
                             sequencerScreen.NewSong(game, localSongOptions);
                            int creation = 0;
                            // Only channel types whose ProductId matches this pack are used,
                            // sorted by PrettyNameName so channels come out in a stable order.
                            IEnumerable<NGPackStorage.ChannelTypeModel> chansOfPack = game.NGPackStorage.ChannelTypes.Where(x => x.ProductId == pack.Id).OrderBy(x => x.PrettyNameName);
                            foreach (var chan in chansOfPack)
                            {
                                for (int i = 0; i < 2; i++)
                                {
                                    // The counter is shared across all channel types and
                                    // incremented before each add, so positions start at 1; for
                                    // example three channel types give six channels numbered 1 to
                                    // 6, two in a row per type.
                                    creation++;
                                    game.MasterSong.Channels.Add(new SongData.Channel()
                                    {
                                        BlueFilter = FilterDo.LowPass,
                                        RedFilter = FilterDo.RateCrush,
                                        Mixer = 0.75f,
                                        ChannelFormat = chan.Name,
                                        Position = creation,
                                        Id = Guid.NewGuid()
                                    });
                                }
                            }



                            // Clearing before storing makes the freshly built template the only
                            // undo state; storing first would let the clear discard it.
                            ScreenManager.GetScreenOfType<SequencerScreen>().ClearUndo();
                            ScreenManager.GetScreenOfType<SequencerScreen>().StoreUndo(game);
                        });
                    },
                    CloseAllOnAction = true
                });
            }           
            
            // The Mac-style menu is used only when all three conditions hold; otherwise the
            // full-screen menu is the fallback.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenuModel()
                {
                    ContextMenuItems = items,
                    Position = ppos.TopRight(),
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
