/*
 * Builds the song options menu for game.MasterSong. Per-song toggles and a BPM stepper always
 * appear. Save, save-as and render entries appear only for a song with length when a sequencer
 * screen is supplied, and New Song appears whenever one is. Rendering asks for a file name through
 * a Windows Forms save dialog, waits for any running render thread and replaces game.AudioCore
 * with a new instance. It then writes a temporary .pcm file beside the target and converts it to
 * OGG or MP3. The render methods take only a file name and reach the game through
 * Game1.GameShortCut.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ContextMenu;
using selbevex;
using dorvezo.AudioEngine;
using BriroLin;

namespace dorvezo.Screens.Menus
{
    public class SongOptionsMenu
    {
        public static void Open(Game1 game, ExtendedSpriteBatch spriteBatch, SequencerScreen sequencerScreen)
        {
            // Runs before the list is built; it is the same first step as the main menu and both
            // render methods.
            game.MasterSong.DoSongEnd();


            var buttons = new List<ContextMenu.ContextMenuModel.MenuItem>()
                              {
                                  new ContextMenu.ContextMenuModel.MenuItem()
                                      {
                                          // TimeStretch and Normalize live on MasterSong, not
                                          // game.Settings, so these actions do not call
                                          // DoSaveSettings.
                                          Text = "TimeStretch",
                                          SubText = "Correct pitch on tempo change?",
                                          GetCheckBox = () => game.MasterSong.TimeStretch,
                                          Action = () =>
                                                       {
                                                           game.MasterSong.TimeStretch = !game.MasterSong.TimeStretch;
                                                       }

                                      },
                                       new ContextMenu.ContextMenuModel.MenuItem()
                                      {
                                          Text = "Normalize",
                                          SubText = "Make all loops same volume",
                                          GetCheckBox = () => game.MasterSong.Normalize,
                                          Action = () =>
                                                       {
                                                           game.MasterSong.Normalize = !game.MasterSong.Normalize;
                                                       }

                                      },
                                      new ContextMenu.ContextMenuModel.MenuItem()
                                             {
                                                 Text = "Set BPM",
                                                 SubText = "Select song Tempo",
                                                 GetGetNumericValue =()=>  game.MasterSong.BPM,
                                                 NumericValue = game.MasterSong.BPM,
                                                 ChangeNumericValue = (i) =>
                                                 {
                                                     // ChangeNumericValue receives a step, not a target:
                                                     // BPM 120 with i = -1 becomes 119, and no bounds are
                                                     // applied here. NumericValue above is a snapshot
                                                     // taken at open, while GetGetNumericValue reads the
                                                     // live BPM.
                                                     game.MasterSong.BPM = game.MasterSong.BPM + i;
                                                 }
                                             }


                              };
            // Save, Save As and the render entries need a song with a positive SongLength; an
            // empty song gets none of them.
            if(game.MasterSong.SongLength>0)
            {
                // The direct save is hidden for blank names and for "untitled" in any letter case,
                // such as "Untitled", because the name is lowercased before comparing.
                if (!string.IsNullOrWhiteSpace(game.MasterSong.Name) && game.MasterSong.Name.ToLower() != "untitled")
                {
                    if (sequencerScreen != null)
                    {
                        // CloudSave with "" puts the song in the unsorted folder, saves it and
                        // closes every menu.
                        buttons.Add(new ContextMenu.ContextMenuModel.MenuItem()
                        {
                            Text = $"Save '{game.MasterSong.Name}'",
                            SubText = "save to cloud synced folder",
                            
                            Action = () => MenuActions.CloudSave(game, "")

                        });
                    }
                }
                if (sequencerScreen != null)
                {
                    // Save As goes through the sequencer screen's own CloudSaveAs, not
                    // FileSubMenu.CloudSaveAs.
                    buttons.Add(new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Save As",
                        SubText = "Duplicate song and save with new name",
                        Action = () => sequencerScreen.CloudSaveAs(game, "")
                    });
                    buttons.Add(new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Render ogg",
                        SubText = "Save song in a format playable on most devices",
                        Action = RenderChooseFileName,
                        CloseOnAction = true
                    });

                    // Asks CSCore's Media Foundation encoder for MP3 media types. An empty result
                    // means no MP3 encoder is available, and the mp3 entry is left out.
                    var mp3Types =
                        CSCore.MediaFoundation.MediaFoundationEncoder.GetEncoderMediaTypes(
                            CSCore.AudioSubTypes.MpegLayer3);

                    if (mp3Types.Any()) buttons.Add(new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Render mp3",
                        SubText = "Save song in a higher quality format playable on most devices",
                        Action = RenderChooseFileNameMp3,
                        CloseOnAction = true
                    });
                }
            }

            // New Song depends only on having a sequencer screen, so it appears even for an empty
            // song.
            if (sequencerScreen != null)
            {
                buttons.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "New Song",
                    SubText = "Create New Song",
                    Action = () => sequencerScreen.NewSong(game),
                    CloseOnAction = true
                });
            }


            // All items are built at open; the conditions above are not rechecked while the menu
            // is shown.
            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, game.Assets, new FullScreenMenu.MenuModel()
                                                           {
                                                               MenuItems = buttons
                                                               
                                                           }));
        }

        /// <summary>
        /// Only an OK result renders, and cancelling the dialog does nothing. ShowDialog is modal,
        /// so the calling thread waits here.
        /// </summary>
        public static void RenderChooseFileName()
        {
            SaveFileDialog dlg = new SaveFileDialog();
            
            dlg.Title = "Pick Name for song to be rendered as";
            dlg.Filter = "OGG files (*.ogg)|*.ogg";
            dlg.FilterIndex = 0;
            dlg.RestoreDirectory = true;
            dlg.FileName = "untitled.ogg";
            
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                var fileName = dlg.FileName;
                RenderSongToOgg(fileName);
            }
            

        }
        /// <summary>
        /// Same flow as RenderChooseFileName, with an MP3 filter and default name.
        /// </summary>
        public static void RenderChooseFileNameMp3()
        {
            SaveFileDialog dlg = new SaveFileDialog();

            dlg.Title = "Pick Name for song to be rendered as";
            dlg.Filter = "MP3 files (*.mp3)|*.mp3";
            dlg.FilterIndex = 0;
            dlg.RestoreDirectory = true;
            dlg.FileName = "untitled.mp3";

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                var fileName = dlg.FileName;
                RenderSongToMp3(fileName);
            }


        }

        /// <summary>
        /// For a target of song.ogg, the intermediate file is song.ogg.pcm, written next to it and
        /// removed after conversion.
        /// </summary>
        public static void RenderSongToOgg(string filename)
        {
            Game1.GameShortCut.MasterSong.DoSongEnd();
            if (Game1.GameShortCut.AudioCore != null)
            {
                // Busy-waits with Sleep(0), which only yields the time slice, until the current
                // AudioCore reports that its render thread has stopped. The reassignment below
                // therefore happens only after that render ends.
                while (Game1.GameShortCut.AudioCore.RenderThreadRunning)
                {
                    Thread.Sleep(0);
                }
            }

            // The new AudioCore stays assigned to the game after rendering; the old instance is
            // simply overwritten here.
            Game1.GameShortCut.AudioCore = new AudioCore(Game1.GameShortCut, 0f, true);

            Game1.GameShortCut.AudioCore.RenderSongToPCM(filename + ".pcm");
            // Exceptions from StopSong are swallowed, so the conversion still runs.
            try
            {
                Game1.GameShortCut.StopSong();
            }
            catch
            {

            }
            Game1.GameShortCut.AudioCore.ConvertPCMToOGG(filename + ".pcm", filename);

            // Deleting the temporary .pcm is best-effort: any exception is ignored and the file
            // stays.
            try
            {
                File.Delete(filename + ".pcm");

            }
            catch
            {

            }
            
        }
        /// <summary>
        /// Same sequence as RenderSongToOgg, ending in ConvertPCMToMP3 instead of the OGG
        /// conversion.
        /// </summary>
        public static void RenderSongToMp3(string filename)
        {
            Game1.GameShortCut.MasterSong.DoSongEnd();
            if (Game1.GameShortCut.AudioCore != null)
            {
                while (Game1.GameShortCut.AudioCore.RenderThreadRunning)
                {
                    Thread.Sleep(0);
                }
            }

            Game1.GameShortCut.AudioCore = new AudioCore(Game1.GameShortCut, 0f, true);

            Game1.GameShortCut.AudioCore.RenderSongToPCM(filename + ".pcm");
            try
            {
                Game1.GameShortCut.StopSong();
            }
            catch
            {

            }
            Game1.GameShortCut.AudioCore.ConvertPCMToMP3(filename + ".pcm", filename);

            try
            {
                File.Delete(filename + ".pcm");

            }
            catch
            {

            }

        }
    }
}
