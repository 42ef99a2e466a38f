/*
 * Runs the game inside a using block and, when no debugger is attached, catches any exception from
 * the run. On a crash it saves the current song under a timestamped backup name, records that name
 * on the shared Discord manager, and then calls HandleError. HandleError shows the error in a
 * dialog and appends it as JSON to a timestamped log file. With a debugger attached the run is not
 * wrapped, so exceptions reach the debugger directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using selbevex;

namespace dorvezo
{
    public static class Program
    {
        /// <summary>
        /// One shared instance, handed to the game before Run in both branches, so the crash
        /// handler can reach it as game.DiscordManager.
        /// </summary>
        public static DiscordManager DiscordManager = new DiscordManager();
        /// <summary>
        /// Stays null until HandleError stores the same text it shows in the dialog.
        /// </summary>
        public static string CurrentErrorMessage = null;

   

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool showErrors = true;

            using (selbevex.Game1 game = new selbevex.Game1())
            {
                // With a debugger attached, catching is turned off so exceptions break in the
                // debugger and no backup or log is written.
                if (Debugger.IsAttached)
                {
                    showErrors = false;

                    
                }
                game.ErrorPopUp = showErrors;

                if (showErrors) {

                    try {
                        game.DiscordManager = DiscordManager;
                        game.Run();
                        selbevex.Game1.quitGame = true;
                    }
                    catch (Exception e)
                    {
                        // Each date and time part is written unpadded and joined with hyphens, so
                        // the name changes every second.
                        var crashName = string.Format("CrashBackup_{0}-{1}-{2}-{3}-{4}-{5}.eee",
                                            DateTime.Now.Year,
                                            DateTime.Now.Month,
                                            DateTime.Now.Day,
                                            DateTime.Now.Hour,
                                            DateTime.Now.Minute,
                                            DateTime.Now.Second);
                        // A failed backup is swallowed so that the original exception still
                        // reaches HandleError, and CrashSong is set only when SaveSong returned
                        // normally.
                        try
                        {
                            selbevex.SongData.SaveSong(crashName, game.MasterSong);
                            game.DiscordManager.CrashSong = crashName;
                        }
                        catch
                        {

                        }

                        HandleError(e);
                    }
                }
                else
                {
                    game.DiscordManager = DiscordManager;
                    game.Run();
                    selbevex.Game1.quitGame = true;
                }
            }
        }

       

        public static void HandleError(Exception e)
        {
            // Stays "???" if reading the installed version throws.
            var curVer = "???";

            try
            {
                curVer = Game1.GameShortCut.UpdateChecker.ActuallyVersionInstalled;
            }
            catch
            {
            }

            var path = string.Format("errorLog{0}-{1}-{2}-{3}-{4}-{5}.txt",
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second);

            // The log path is put into the message before the file is written.
            string err = e.Message + "\r\n\r\nLogged to : " + path + "\r\n\r\nVersion: " + curVer + "\r\n\r\n" + e.StackTrace;

            CurrentErrorMessage = err;
            // MessageBox.Show blocks until the user closes the dialog, so the log file is written
            // only after that.
            MessageBox.Show(err, "Unhandled Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);

            // The whole exception is serialized to JSON and appended after a timestamp line;
            // AppendAllLines creates the file if it is absent.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(e);
            File.AppendAllLines(path, new List<string>() { DateTime.Now.ToString(), json });


            selbevex.Game1.quitGame = true;



        }

        
    }
}
