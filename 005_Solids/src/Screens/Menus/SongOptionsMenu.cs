/*
 * Builds the Song menu: creating, opening, saving and exporting songs, editing song-wide settings,
 * viewing song details and exiting. Open calls DoSongEnd, assembles the item list and shows it as
 * a Mac drop-down or a full-screen menu; isFromFatMenu drops the Open item and lists the settings
 * items inline instead of behind a Song Properties window. The local SongSettingsItems builds
 * fresh settings items on each call, and those items lead to ShowTSSelection for the pitch engine
 * and to SongPropertiesWindow for the details dialog, which uses the same UsageLicenses texts as
 * LicenseType.
 */
using selbevex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static selbevex.Screens.DialogScreen;
using selbevex.Helpers;
using selbevex.valleVio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using static selbevex.NGPackStorage;
using static selbevex.Screens.FileDialogScreen;

namespace selbevex.Screens.Menus
{
    public class SongOptionsMenu
    {
        /// <summary>
        /// Builds and shows the menu and returns nothing. Enabled flags and labels are fixed now,
        /// while the actions run only when chosen and read the song's state at that time.
        /// </summary>
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, 
                                StateAwareInputState inputState, bool isFromFatMenu = false)
        {
            game.MasterSong.DoSongEnd();
            var songModuleItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "New Song",
                SubText = "Create New Song",
                Action = () =>
                {
                    // The settings list is built inside the action, so it reflects the song as it
                    // is when New Song is chosen.
                    sequencerScreen.NewSong(game, SongSettingsItems(false), isFromFatMenu);
                },
                CloseOnAction = true
            });
            // The template entry opens NewTemplateMenu at the clicked item's rectangle and hands
            // it the same kind of settings items.
            songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "New Song From Template",
                SubText = "Create New Song from a pack template",
                ActionWithPosition = (Rectangle r) => { NewTemplateMenu.Open(game, sequencerScreen, r, SongSettingsItems(false)); },
                GoesToFurtherMenu = true
            });
            // Open is left out when the menu comes from the fat menu.
            if (!isFromFatMenu)
            {
                // The file dialog is created only inside OnlyDoIfNoUnsavedChangesOrUserConfirms,
                // so it appears only after that unsaved-changes check lets it through.
                songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Open",
                    SubText = "Open a song",
                    Action = () => { MenuActions.OnlyDoIfNoUnsavedChangesOrUserConfirms(game, () => { 
                        FileDialogScreen.FileDialogParams filedialog_params =  new FileDialogScreen.FileDialogParams()
                        {
                            Path = "",
                            Title = "Choose song to open...",
                            SongOkayAction = (SongData song) =>
                            {
                                // path stays empty until a load returns, so the remembered file
                                // name is always one that actually loaded.
                                string path = "";
                                try
                                {
                                    SongData.LoadSong(PathHelper.FixPath(song.FileSystemPath), game);
                                    path = PathHelper.FixPath(song.FileSystemPath);
                                }
                                catch
                                {
                                    // Any exception from the first load falls back to a file in
                                    // the user folder, named from the user id plus _Songs, then
                                    // the song's UID with the .eez extension, built with
                                    // backslashes and passed through FixPath. If this load also
                                    // throws, the exception leaves the action and nothing is
                                    // remembered.
                                    var npath = PathHelper.FixPath(Settings.UserFolder + "\\" + SelbevexCoreGame.GameShortCut.ValleVio.UserId.ToString() + "_Songs\\" + song.UID.ToString() + ".eez");
                                    SongData.LoadSong(npath, game);
                                    path = npath;
                                }
                                // With RememberSong on, the loaded path becomes RememberFileName
                                // and the settings are saved at once.
                                if (game.UserSettings.RememberSong)
                                {
                                    game.UserSettings.RememberFileName = path;
                                    game.DoSaveSettingsNew();
                                }
                            },
                            RightClickAction = (SongData song, StateAwareInputState istate, Action oncmpl) =>
                            {
                                // Right-clicking a song opens FileSubMenu for it and passes on the
                                // dialog's completion callback.
                                FileSubMenu.Open(game, song, istate, "", oncmpl, default(Vector2?), false);
                            },
                            CanEdit = false,
                            StringPlaceHolder = "Select song to open",
                            CancelAction = ScreenManager.RemoveAllMenus,
                            CancelText = "Cancel",
                            OkayText = "Open Song"

                        };
                        ScreenManager.AddScreen(new FileDialogScreen(game, filedialog_params));
                    }); },
                    CloseOnAction = true
                });
            }
            // Save needs a song with length and a real name: blank, whitespace or any casing of
            // untitled disables it, so such a song can only be stored through Save As. The label
            // embeds the name at build time.
            songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
            {
                Enabled = game.MasterSong.SongLength > 0 && !string.IsNullOrWhiteSpace(game.MasterSong.Name) && game.MasterSong.Name.ToLower() != "untitled",
                Text = "Save '" + game.MasterSong.Name + "'",
                SubText = "save to cloud synced folder",
                Action = () => { MenuActions.CloudSave(game, ""); }
                
            });
            // Save As and Export only require the song to have length.
            songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
            {
                Enabled = game.MasterSong.SongLength > 0,
                Text = "Save As",
                SubText = "Duplicate song and save with new name",
                Action = () => { sequencerScreen.CloudSaveAs(game, ""); }});

            songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
            {
                Enabled = game.MasterSong.SongLength > 0,
                Text = "Export",
                SubText = "Save song in a format playable on most devices",
                ActionWithPosition = (Rectangle r) => { Export.Open(game, sequencerScreen, r); },
                GoesToFurtherMenu = true,
            });

            // In the fat-menu form, the settings items follow directly after a Song Properties
            // entry that opens the details dialog.
            if (isFromFatMenu)
            {
                songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Song Properties",
                    SubText = "Get details about song",
                    Action = () => { SongPropertiesWindow(game); },
                    CloseAllOnAction = true
                });
                songModuleItems.AddRange(SongSettingsItems(false));
            }
            else
            {
                // Otherwise Song Properties opens a ContextWindow titled Song Options over
                // settings built with addMore. Its GetNewMenuModel delegate calls
                // SongSettingsItems again each time it is invoked instead of reusing the first
                // list.
                songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Song Properties",
                    SubText = "Details about song",
                    Action = () => { ScreenManager.AddScreen(new ContextWindow(game.Assets, new ContextMenu.ContextMenuModel { ContextMenuItems = SongSettingsItems(true) }, new List<ContextWindow.GetNewMenuModel>() { () => new ContextMenu.ContextMenuModel { ContextMenuItems = SongSettingsItems(true), TabTitle = "Song Options"} }, "Song Options")); },
                    CloseAllOnAction = true
                });
            }
            
            
            // Exit also waits for the unsaved-changes check before quitting.
            songModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
            {
                Text = "Exit",
                SubText = "Close selbevex and leave creativity behind",
                Action = () => { MenuActions.OnlyDoIfNoUnsavedChangesOrUserConfirms(game, () => { MenuActions.QuitGame(game); }); }
            });
            
            // The drop-down needs the Mac-menus setting, mouse mode and a selected menu-bar entry,
            // and hangs from that entry's bottom edge.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel() 
                {  ContextMenuItems = songModuleItems, Position = new Vector2(sequencerScreen.SelectedMacMenuPos.X,
                                                        sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height), MacStyle = true }));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel {  MenuItems = songModuleItems }));
            }

            // Local function closing over game, sequencerScreen, inputState and isFromFatMenu.
            // Each call creates new items, so labels and NumericValue record the song as it is
            // then, while GetCheckBox and GetGetNumericValue read live values. addMore adds a Song
            // Properties entry and stops the BPM item from closing its menu.
            List<ContextMenu.ContextMenuModel.MenuItem> SongSettingsItems(bool addMore)
            {
                var settingsItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        // Each checkbox item pairs a getter for the tick with an action that flips
                        // the same song flag.
                        Text = "TimeStretch",
                        SubText = "Correct pitch on tempo change?",
                        GetCheckBox = () => game.MasterSong.TimeStretch,
                        Action = () => { game.MasterSong.TimeStretch = !game.MasterSong.TimeStretch; }
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "TimeStretch Engine: " + game.MasterSong.PitchEngineName,
                        SubText = "Which TS Engine should this song use",
                        Action = () => { ShowTSSelection(game, sequencerScreen, inputState, isFromFatMenu); }
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Normalize",
                        SubText = "Make all loops same volume",
                        GetCheckBox = () => game.MasterSong.Normalize,
                        Action = () => { game.MasterSong.Normalize = !game.MasterSong.Normalize; }
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "ProLanes",
                        SubText = "Enable Automation 3.0 for more powerful automation and effects?",
                        GetCheckBox = () => game.MasterSong.UsingProAutomation,
                        Action = () => { game.MasterSong.UsingProAutomation = !game.MasterSong.UsingProAutomation; }
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Set BPM",
                        SubText = "Select song Tempo",
                        GetGetNumericValue = () => game.MasterSong.BPM,
                        NumericValue = game.MasterSong.BPM,
                        ChangeNumericValue = (int x) => { game.MasterSong.BPM = game.MasterSong.BPM + x; },
                        Action = () =>
                        {
                            // ChangeNumericValue adds its argument to the BPM, so 120 with x = -1
                            // gives 119. Choosing the item instead opens a text dialog seeded with
                            // the current BPM.
                            ScreenManager.AddScreen(new DialogScreen(game, new DialogParams()
                            {
                                Title = "Enter song BPM",
                                Body = "Please enter a numeric value for BPM",
                                CancelAction = () => { Debug.WriteLine("Cancelled"); },
                                StringOkayAction = (string v) =>
                                {
                                    // Only text that parses as an int is applied; input such as
                                    // 12a leaves the tempo unchanged and shows no message.
                                    if (int.TryParse(v, out int bpm))
                                    {
                                        game.MasterSong.BPM = bpm;
                                    }
                                },
                                StringPlaceHolder = "Enter BPM",
                                StringStarter = game.MasterSong.BPM.ToString()
                            }));
                        },
                        CloseOnAction = !addMore
                    }
                };
                // The extra Song Properties entry is enabled only for a song with length and
                // closes all menus when chosen.
                if (addMore)
                {
                    settingsItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Enabled = game.MasterSong.SongLength > 0,
                        Text = "Song Properties",
                        SubText = "Get details about song",
                        Action = () => { SongPropertiesWindow(game); },
                        CloseAllOnAction = true,
                        GoesToFurtherMenu = true
                    });
                }
                return settingsItems;
            }
        }

        /// <summary>
        /// Builds one item per name returned by PitchEngineManager.GetEngines; choosing one stores
        /// it as the song's PitchEngineName. The drop-down uses AutoPosition instead of a computed
        /// point.
        /// </summary>
        private static void ShowTSSelection(SelbevexCoreGame game, SequencerScreen sequencerScreen, StateAwareInputState inputState,  
                                            bool isFromFatMenu = false)
        {
            var songModuleItems = AudioEngine.Effects.PitchEngineManager.GetEngines().Select(x => new ContextMenu.ContextMenuModel.MenuItem { Action = () => game.MasterSong.PitchEngineName = x, Text = x, CloseOnAction = true, Enabled = true }).ToList();
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel() { ContextMenuItems = songModuleItems, AutoPosition = true, MacStyle = true}));
            }
            else
            {
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel { MenuItems = songModuleItems }));
            }
        }

        /// <summary>
        /// Builds a plain-text summary line by line with CRLF breaks and shows it in a DialogScreen
        /// whose Okay only writes to the debug output.
        /// </summary>
        private static void SongPropertiesWindow(SelbevexCoreGame game)
        {
            string msg = "Name: " + game.MasterSong.Name + "\r\n";
            msg = msg + "Author: " + game.MasterSong.Author + "\r\n";
            msg = msg + "Channels: " + game.MasterSong.Channels.Count.ToString() + "\r\n";
            // Slices is the total block count over all channels; channels with 3, 0 and 5 blocks
            // give 8.
            msg = msg + "Slices: " + game.MasterSong.Channels.Sum(x => x.Blocks.Count).ToString() + "\r\n";
            msg = msg + "Products used: \r\n";
            // The products and license section is written only when the song has more than one
            // channel.
            if (game.MasterSong.Channels.Count > 1)
            {
                // An installed pack counts as used when a channel type whose ProductId equals the
                // pack's Id has a Name matching the ChannelFormat of some non-master channel.
                var productsused = game.NGPackStorage.InstalledPacks.Where(x => game.NGPackStorage.ChannelTypes.Where(t => game.MasterSong.Channels.Where(m => m.IsMaster == false).Any(p => p.ChannelFormat == t.Name)).Any(o => o.ProductId == x.Id));
                // The resultant license is the lowest License value among the used packs; packs
                // with 2 and 1 give 1, and that value also indexes UsageLicenses below.
                var minlicenseused = productsused.Min(p => p.License);
                // Each used pack adds a line indented by five spaces, with its name and the
                // LicenseName of its License value.
                msg = productsused.Aggregate(msg, (string current, InstalledPackDetails packDetails) => current + ("     " + packDetails.Name + " (" + ((LicenseName)packDetails.License).ToString() + " license)\r\n"));
                msg = msg + "\r\nResultant License: " + ((LicenseName)minlicenseused).ToString() + " license\r\n";
                msg = msg + valleVioCore.UsageLicenses[minlicenseused];
            }

            ScreenManager.AddScreen(new DialogScreen(game, 
                new DialogParams() { Title = "Song Details", Body = msg, OkayAction = () => { Debug.WriteLine("Okay"); } }));
        }

        /// <summary>
        /// Builds help text keyed LICENSETYPES whose body is the license name followed by the
        /// UsageLicenses entry at that enum's integer value.
        /// </summary>
        public static HelpScreenText.HelpText LicenseType(LicenseName licenseType)
        {
            var hScreenText = new HelpScreenText.HelpText();
            hScreenText.Key = "LICENSETYPES";
            hScreenText.Title = "License Types";
            hScreenText.Body = licenseType.ToString() + "\r\n";
            hScreenText.Body = hScreenText.Body + valleVioCore.UsageLicenses[(int)licenseType];
            return hScreenText;
        }
    }
}
