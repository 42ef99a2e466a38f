/*
 * Shows the start-up splash: a randomly chosen animated background played from numbered JPEG
 * frames on disk, a dimming overlay, a 4:3 legal image, a loading or licence message, legal lines
 * and a row of fading logos. Update fills the logo list once assets exist, and Draw starts the
 * clock on its first call after that; only then does Update begin streaming background frames.
 * Once the user is authenticated and licensed, a background task syncs the library, and four
 * seconds after it finishes Update adds a PackSyncScreen and returns true.
 */
namespace selbevex.Screens
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using static Solids;

    public class LoadingSplashScreen : IInputableScreen
    {
        public bool IsActive { get; set; }
        public Texture2D animatedFrame;
        private readonly Assets assets;
        private DateTime? timePadFound;
        private Texture2D splash;
        private Random random = new Random();
        /// <summary>
        /// Folder number under Backgrounds\Animated; Random.Next(1, 4) yields 1, 2 or 3.
        /// </summary>
        public int animatedbg = 3;
        public int frame = 0;
        /// <summary>
        /// Path of the last frame requested, so a frame is read from disk only when the 24 fps
        /// frame number changes, not on every update.
        /// </summary>
        public string previousFrame = "";
        public List<TextureStorage.Unit> logos = new List<TextureStorage.Unit>();

        /// <summary>
        /// Stays MinValue until Draw first runs with logos loaded; both the animation and the logo
        /// fades count from here.
        /// </summary>
        private DateTime started = DateTime.MinValue;
        /// <summary>
        /// Frame count at which the current background loop began, so each loop restarts at
        /// bg_000000.
        /// </summary>
        private int offset = 0;
        /// <summary>
        /// Set from the sync task, read by Update to start the hand-off countdown.
        /// </summary>
        private bool libSynced = false;
        private bool syncinglib = false;


        public LoadingSplashScreen(Assets assets)
        {
            animatedbg = random.Next(1, 4);
            this.assets = assets;
            using (var fs = File.OpenRead("Content/legal.png"))
            {
                splash = Texture2D.FromStream(SpriteBatchManager.SpriteBatch.GraphicsDevice, fs);
            }
        }

        /// <summary>
        /// Picks a controller automatically only when loading is done, none is chosen yet and
        /// exactly one of pads 1 to 4 is valid; with two or more valid pads nothing is chosen.
        /// Always returns false.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (game.AllLoaded && game.padselected == 0)
            {
                if (game.padValid(1) && !game.padValid(2) && !game.padValid(3) && !game.padValid(4))
                    game.padselected = 1;
                if (!game.padValid(1) && game.padValid(2) && !game.padValid(3) && !game.padValid(4))
                    game.padselected = 2;
                if (!game.padValid(1) && !game.padValid(2) && game.padValid(3) && !game.padValid(4))
                    game.padselected = 3;
                if (!game.padValid(1) && !game.padValid(2) && !game.padValid(3) && game.padValid(4))
                    game.padselected = 4;
                if (game.padselected != 0)
                {
                    game.EZSetAlert("Single Pad Found", "Defaulting to available controller", AlertTypes.pad);
                }
            }
            return false;
        }


        /// <summary>
        /// Returns true only once, when the PackSyncScreen has been added.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if (started > DateTime.MinValue)
            {
                var TimeFrom = (DateTime.Now - started);
                // Example: 10.5 s after start gives 252 frames; with offset 0 the path ends in
                // bg_000252.jpeg.
                var TotalFrames = Math.Floor(TimeFrom.TotalSeconds * 24);
                var ReferenceFrame = TotalFrames - offset;
                var framestring = ReferenceFrame.ToString().PadLeft(6,'0');
                var newf = "\\Backgrounds\\Animated\\" + animatedbg + "\\bg_" + framestring + ".jpeg";
                if (newf != previousFrame)
                {
                    previousFrame = newf;
                    var path = game.NPC.RootDirectory +  newf;
                    try
                    {
                        using (var fl = File.OpenRead(path))
                        {
                            // The new texture is loaded before the old one is disposed, so a
                            // failed read leaves the previous frame on screen.
                            var loadedFrame = Texture2D.FromStream(SpriteBatchManager.SpriteBatch.GraphicsDevice, fl);
                            if (animatedFrame != null)
                                animatedFrame.Dispose();
                            animatedFrame = loadedFrame;
                        }

                    }
                    catch (Exception e)
                    {
                        // A failed read is treated as the end of the sequence: the reference frame
                        // restarts at 0 and a new background folder is picked for the next loop.
                        offset = (int)TotalFrames;
                        animatedbg = random.Next(1, 4);
                    }
                }
            }

            // Only the MonoGame logo is checked, and the list is filled once, so Draw's count test
            // works as a one-time trigger.
            if (assets.logo_monogame != null)
                if (logos.Count == 0)
                {
                    logos.Add(assets.logo_monogame);
                    logos.Add(assets.logo_opengl);

                    logos.Add(assets.logo_cscore);
                    logos.Add(assets.logo_naudio);
                    logos.Add(assets.logo_ogg);
                }

            if (game.ValleVio.Authenticated && game.Licensed == true)
            {
                // syncinglib keeps a single sync task running; the task clears it on failure so a
                // later Update starts a retry.
                if(game.ValleVio.Authenticated && !syncinglib)
                {
                    syncinglib = true;
                    Task.Factory.StartNew(() => SyncLib(game), TaskCreationOptions.LongRunning);
                }

                if(libSynced)
                {
                    // Records when the sync finished, so the screen stays up for more than four
                    // seconds after it.
                    if (timePadFound ==  null)
                    {
                        timePadFound = DateTime.Now;
                    }

                    if ((DateTime.Now - timePadFound.Value).TotalSeconds > 4)
                    {
                        ScreenManager.AddScreen(new PackSyncScreen(game, forceOpen: false));
                        return true;
                    }
                }

                
            }

            return false;
        }

        /// <summary>
        /// Waits five seconds before the full library sync; any exception is swallowed and only
        /// re-enables a retry.
        /// </summary>
        public async Task SyncLib(SelbevexCoreGame game)
        {
            try
            {
                await Task.Delay(5000);
                await game.Library.FullSync(game.ValleVio.AccessToken,game, true);
                libSynced = true;
            }
            catch (Exception)
            {
                syncinglib = false;
            }
        }

        bool authenticating = false;
        bool goodLicenseFound = false;
        /// <summary>
        /// Announces the login, stores the access token in user settings and reports whether the
        /// licence check passed, then refreshes licences and saves settings.
        /// </summary>
        private void LoggedIn(SelbevexCoreGame game)
        {
            authenticating = false;
            Messaging.NewMessage("Logged in to selbevex central", "Welcome, " + game.ValleVio.UserName + "! Good to have you.", AlertTypes.saxamaboom);
            game.UserSettings.ECAccessToken = game.ValleVio.AccessToken;

            if (game.ValleVio.IsMyLicenseOk())
            {
                goodLicenseFound = true;
                Messaging.NewMessage("Valid license found", "Full functionality unlocked", AlertTypes.happyface);
            }
            else
            {
                Messaging.NewMessage("No license found", "Full functionality locked", AlertTypes.sadface);
            }

            game.UpdateLicenses();
            game.DoSaveSettings();
        }

        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            SpriteBatchManager.StartBatch();

            if (started == DateTime.MinValue && logos.Count > 0)
            {
                started = DateTime.Now;
            }
            var w = (float)game.rightEdge;
            // Fits the legal image at 4:3. Example 1920x1080: h would be 1440, which is too tall,
            // so h = 1080, w = 1440, x = 240, y = 0.
            var h = (0.75f * game.rightEdge);
            if (h > game.bottomEdge)
            {
                h = game.bottomEdge;
                w = h / 0.75f;
            }
            int x = (int)((game.rightEdge - w) / 2);
            int y = (int)((game.bottomEdge - h) / 2);
            SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), new Color(new Vector3(6f / 64, 6f / 64, 6f / 64)));

            if (animatedFrame != null)
            {
                // Scales the frame to cover the whole screen and centres the overflow. Example: a
                // 1280x720 frame on 1920x1200 gives newH 1080, raised to 1200, so newW 2133 and x
                // = -106.
                var newR = (float)animatedFrame.Width / (float)animatedFrame.Height;
                var newW = game.rightEdge;
                var newH = (int)(newW / newR);
                if (newH < game.bottomEdge)
                {
                    newH = game.bottomEdge;
                    newW = (int)(newH * newR);
                }

                SpriteBatchManager.SpriteBatch.Draw(animatedFrame, new Rectangle(-(Math.Abs(game.rightEdge-newW)/2), -(Math.Abs(game.bottomEdge - newH) / 2), newW, newH), Color.White);

                // An 80% black wash dims the background so the text stays readable.
                SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * 0.8f);
            }

            SpriteBatchManager.SpriteBatch.Draw(this.splash, new Rectangle(x, y, (int)w, (int)h), Color.White);


            // Licensed is nullable; the warning shows only on an explicit false, while null (not
            // yet known) keeps the loading message.
            if (game.Licensed != null && game.Licensed == false)
            {
                Vector2 stext = new Vector2(game.rightEdge / 2 - assets.largeText.MeasureString("Cannot find a valid license for this version").X / 2, game.bottomEdge / 3);
                SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, "Cannot find a valid license for this version", stext, Color.White);
            }
            else
            {
                Vector2 stext = new Vector2(game.rightEdge / 2 - assets.largeText.MeasureString(Solids.LoadingMessage).X / 2, game.bottomEdge / 3);
                SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, Solids.LoadingMessage, stext, Color.White);
            }

            SpriteFont font = this.assets.sbfont;
            string[] legalText = { "Copyright 2020 Jane Doe.", "Loops are copyright by their respective authors.", "Some features may not always be available due to the requirement", "of hosted servers that may have downtime or may be retired" };



            for (int z = 0; z < legalText.Length; z++)
            {
                var scalar = game.bottomEdge / 1080f;
                var text = legalText[z];
                // Scales with screen height against 1080 and centres the block vertically: with
                // four lines, offsets are -60, -30, 0 and +30 pixels at 1080.
                Vector2 position = new Vector2(game.rightEdge / 2 - (font.MeasureString(text) * new Vector2(scalar, scalar)).X / 2, game.bottomEdge/2 + 30f*scalar*z - 30f * scalar * (legalText.Length/2));
                SpriteBatchManager.SpriteBatch.DrawString(font, text, position, Color.White, 0, Vector2.Zero, new Vector2(scalar, scalar), SpriteEffects.None, 1f);
            }

            int i = 0;
            var ms = (int)(DateTime.Now - started).TotalMilliseconds;
            var maxms = 1500;
            foreach(var logo in logos)
            {
                i++;
                // Logo i fades in over 1.5 s, starting at 1000 + 300*i ms: the first logo starts
                // at 1.3 s and is opaque at 2.8 s, each following one 300 ms later.
                var amt = ms- (maxms / 5) * i - 1000;
                if (amt > maxms) amt = maxms;
                if (amt < 0) amt = 0;
                var val = (float)amt / (float)maxms;

                var size = (int)(w / 10);
                // Logos are w/10 square with a gap of one logo width between them, placed relative
                // to h rather than to the image's top edge.
                ExtendSpriteBatch.Draw(SpriteBatchManager.SpriteBatch, logos[i-1], new Rectangle(x+ size /2 + (size*((i-1)*2)), (int)(h - size- 20), size, size), Color.White * val);
            }


            SpriteBatchManager.EndBatch();

            return false;
        }
    }
}
