/*
 * Lists the general display toggles and opens them as a menu. Items returns a new list of eleven
 * checkbox entries. Each entry reads one boolean through GetCheckBox and, when chosen, inverts
 * that boolean and calls DoSaveSettings. Open builds the list and shows it either as a MacStyle
 * context menu beside the parent menu or as a full-screen menu.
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
    public class DisplayOptions
    {
        public static List<ContextMenuModel.MenuItem> Items(SelbevexCoreGame game)
        {
            // Checkbox state is read through delegates, not copied, so each checkmark shows the
            // setting's value at the time the menu asks, even if it was changed elsewhere.
            return new List<ContextMenuModel.MenuItem>()
            {
                new ContextMenuModel.MenuItem()
                {
                    Text = "Full Screen",
                    SubText="Block out the haters? And Excel?",
                    GetCheckBox = ()=> game.Settings.FullScreen,
                    Action = () =>
                    {
                        // Full Screen is the only entry here that writes game.Settings; all the
                        // others write game.UserSettings.
                        game.Settings.FullScreen = !game.Settings.FullScreen;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Kiwi Menus",
                    SubText="Fruit styled menus for mouse users",
                    GetCheckBox = ()=> game.UserSettings.MacMenus,
                    Action = () =>
                    {
                        // MacMenus is the flag that each Open method in these menus tests, through
                        // SelbevexCoreGame.GameShortCut, to choose the small context menu over the
                        // full-screen one. Flipping it therefore changes the style of menus opened
                        // afterwards, while the menu already on screen keeps the style it was
                        // created with.
                        game.UserSettings.MacMenus = !game.UserSettings.MacMenus;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Accurate WaveForms",
                    SubText = "Not recommended for low CPU systems like Xbox",
                    GetCheckBox = ()=> game.UserSettings.AccurateWaveForms,
                    Action = () =>
                    {
                        // Each toggle inverts its flag rather than setting it, so choosing an
                        // entry twice restores the first value, and each change is saved at once.
                        game.UserSettings.AccurateWaveForms = !game.UserSettings.AccurateWaveForms;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Compact Channels",
                    SubText = "No gap between channels",
                    GetCheckBox = ()=> game.UserSettings.CompactChannels,
                    Action = () =>
                    {
                        game.UserSettings.CompactChannels = !game.UserSettings.CompactChannels;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Mono Waveform BG",
                    SubText = "selbevex 2.0 style waveform ",
                    GetCheckBox = ()=> game.UserSettings.MonoWaveform,
                    Action = () =>
                    {
                        // Mono Waveform BG, Peak Bright Waveform and Pronounced Peaks each hold a
                        // separate flag, so any combination of them may be on at the same time.
                        game.UserSettings.MonoWaveform = !game.UserSettings.MonoWaveform;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Peak Bright Waveform",
                    SubText = "Should waveforms be brighter when louder? ",
                    GetCheckBox = ()=> game.UserSettings.VolumeBasedBrightness,
                    Action = () =>
                    {
                        game.UserSettings.VolumeBasedBrightness = !game.UserSettings.VolumeBasedBrightness;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Pronounced Peaks",
                    SubText = "Use a log curve for waveform peak size to make quieter loops more visible",
                    GetCheckBox = ()=> game.UserSettings.PronouncedPeaks,
                    Action = () =>
                    {
                        game.UserSettings.PronouncedPeaks = !game.UserSettings.PronouncedPeaks;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Max Size Dialogs",
                    SubText = "No distractions for your reading!",
                    GetCheckBox = ()=> game.UserSettings.FullScreenDialogs,
                    Action = () =>
                    {
                        game.UserSettings.FullScreenDialogs = !game.UserSettings.FullScreenDialogs;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Show Loop Names",
                    SubText = "More info or prettier? You Decide",
                    GetCheckBox = ()=> game.UserSettings.ShowLoopNames,
                    Action = () =>
                    {
                        game.UserSettings.ShowLoopNames = !game.UserSettings.ShowLoopNames;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Show Slice Numbers",
                    SubText = "Even less info?",
                    GetCheckBox = ()=> game.UserSettings.ShowSliceNumbers,
                    Action = () =>
                    {
                        // Slice numbers and slice markers are separate flags, so both, one or
                        // neither can be shown.
                        game.UserSettings.ShowSliceNumbers = !game.UserSettings.ShowSliceNumbers;
                        game.DoSaveSettings();
                    }
                },
                new ContextMenuModel.MenuItem()
                {
                    Text = "Show Slice Markers",
                    SubText = "Tiny little lines on each slice",
                    GetCheckBox = ()=> game.UserSettings.SliceMarkers,
                    Action = () =>
                    {
                        game.UserSettings.SliceMarkers = !game.UserSettings.SliceMarkers;
                        game.DoSaveSettings();
                    }
                }

            };
        }




        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, Rectangle positionOfParentMenu)
        {

            var spriteBatch = Solids.SpriteBatchManager;

            // The entries are built fresh for this opening from Items.
            var menu = Items(game);

            // All three conditions must hold for the small context menu: MacMenus on, the
            // sequencer in mouse mode and a top menu selected; if any one is false the entries go
            // to a full-screen menu.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                // The context menu's origin is the parent menu's right edge and top; e.g. a parent
                // rectangle at (50, 30) with width 180 gives (230, 30).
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
