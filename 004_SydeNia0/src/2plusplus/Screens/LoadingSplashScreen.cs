/*
 * Shows a legal splash image, scaled to the largest 4:3 box that fits the screen, until the game
 * is both authenticated and licensed. Once both are true, a timer runs for four seconds, after
 * which the screen queues PackSyncScreen and returns true so the screen manager removes it.
 * Meanwhile its input step picks a controller automatically when exactly one of four pads is
 * valid. LoggedIn stores the access token, reports the license result and then saves settings.
 */
using selbevex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BriroLin;
using System;
using System.IO;
using System.Security.Policy;
using static TouchScreenTest2.IMControl;

namespace dorvezo.Screens
{
    public class LoadingSplashScreen : IInputableScreen
    {
        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        DateTime? timePadFound = null;
        Texture2D splash;
        

        public LoadingSplashScreen(ExtendedSpriteBatch spriteBatch, Assets assets)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            // The image is read from a path relative to the working directory, and the stream is
            // disposed once the texture is built; a missing file makes the constructor throw.
            using (var fileStream = File.OpenRead("Content\\legal.png"))
                splash = Texture2D.FromStream(spriteBatch.spriteBatch.GraphicsDevice, fileStream);

        }

        bool goodLicenseFound = false;

        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {

            // This runs only after loading finishes and while no pad is chosen. Each test needs
            // one pad valid and the other three invalid, so at most one can assign. For example,
            // only pad 2 valid gives 2, while pads 1 and 3 both valid leave 0 and show no alert.
            if (game.AllLoaded && game.padselected == 0)
            {
                if (game.padValid(1) && (game.padValid(2) == false) && (game.padValid(3) == false) && (game.padValid(4) == false))
                    game.padselected = 1;
                if (game.padValid(2) && (game.padValid(1) == false) && (game.padValid(3) == false) && (game.padValid(4) == false))
                    game.padselected = 2;
                if (game.padValid(3) && (game.padValid(1) == false) && (game.padValid(2) == false) && (game.padValid(4) == false))
                    game.padselected = 3;
                if (game.padValid(4) && (game.padValid(1) == false) && (game.padValid(2) == false) && (game.padValid(3) == false))
                    game.padselected = 4;
                if (game.padselected != 0)
                    game.EZSetAlert("Single Pad Found", "Defaulting to available controller", AlertTypes.pad);
            }

            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {
            if (game.ValleVio.Authenticated && game.Licensed)
            {
                // The timer starts on the first frame where both flags are true, and it is never
                // cleared if they later turn false.
                if (timePadFound == null)
                {
                    timePadFound = DateTime.Now;
                }

                if ((DateTime.Now - timePadFound.Value).TotalSeconds > 4)
                {
                    ScreenManager.AddScreen(new PackSyncScreen(spriteBatch, game, false));

                    return true;
                }

            }

            return false;
        }

        bool authenticating = false;
       

        private void LoggedIn(Game1 game)
        {
            authenticating = false;
            Messaging.NewMessage("Logged in to selbevex central", "Welcome, " + game.ValleVio.UserName + "! Good to have you.", AlertTypes.saxamaboom, 0);
            // The token is copied into settings before DoSaveSettings, so the saved settings carry
            // it.
            game.Settings.ECAccessToken = game.ValleVio.AccessToken;

            if (game.ValleVio.IsMyLicenseOk())
            {
                goodLicenseFound = true;
                Messaging.NewMessage("Valid license found", "Full functionality unlocked", AlertTypes.happyface, 0);
            }
            else
            {
                Messaging.NewMessage("No license found", "Full functionality locked", AlertTypes.sadface, 0);
            }
            game.UpdateLicenses();
            game.DoSaveSettings();

           
        }


        

        public bool Draw(GameTime gameTime, Game1 game)
        {
            spriteBatch.Begin("Draw", 111);



            // Fits a 4:3 box to the screen. At 1920 by 1080 the height of 1440 is too tall, so it
            // becomes 1080 with a width of 1440, centred at x 240 and y 0.
            float padw = game.rightEdge;
            var padh = 0.75f * game.rightEdge;


            if(padh > game.bottomEdge)
            {
                padh = game.bottomEdge;
                padw = padh / 0.75f;

            }

            var padx = (int)((game.rightEdge - padw) / 2);
            var pady = (int)((game.bottomEdge - padh) / 2);

            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black);
            spriteBatch.Draw(splash, new Rectangle(padx, pady, (int)padw, (int)padh), Color.White);


            spriteBatch.End("Draw", 136);



            return false;
        }

    }
}
