using selbevex.Solids;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading.Tasks;

namespace selbevex.Screens
{
    public class LoadingSplashScreen : IInputableScreen
    {
        /// <summary>
        /// Source of the logo textures and fonts; the logo list is filled from it lazily, not in
        /// the constructor.
        /// </summary>
        readonly Assets assets;
        /// <summary>
        /// Time at which `Update` first saw the library sync finished; it measures the 4-second
        /// pause before moving on.
        /// </summary>
        DateTime?   timePadFound;
        public bool IsActive { get; set; }

        /// <summary>
        /// Stays empty until the assets are loaded; `Draw` draws one logo per entry and starts its
        /// fade clock when the list first has entries.
        /// </summary>
        public System.Collections.Generic.List<TextureStorage.Unit> logos = new System.Collections.Generic.List<TextureStorage.Unit>();

        Texture2D splash;

        public LoadingSplashScreen(Assets assets)
        {
            this.assets = assets;
            // The image is read straight from the file at construction, so the sprite batch's
            // graphics device must already exist; `File.OpenRead` throws if the file is missing,
            // and the stream is disposed once the texture is built.
            using (var fileStream = System.IO.File.OpenRead("Content/legal.png"))
            {
                splash = Texture2D.FromStream(SpriteBatchManager.SpriteBatch.GraphicsDevice, fileStream);
            }
        }

        bool authenticating = false;


        /// <summary>
        /// `DateTime.MinValue` means the logo fade has not started yet.
        /// </summary>
        DateTime started = DateTime.MinValue;

        /// <summary>
        /// `libSynced` is set only by the background task on success. `syncinglib` keeps `Update`
        /// from starting a second task, and is cleared again on failure so that a new attempt
        /// starts.
        /// </summary>
        bool libSynced = false;
        bool syncinglib = false;

        bool goodLicenseFound = false;

        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {


            // `padselected` 0 means no controller is chosen. Each of the four tests needs exactly
            // that pad valid and the other three invalid, so with zero or several valid pads it
            // stays 0 and the check repeats every frame. Once a pad is set, the block is skipped,
            // so the alert fires in one frame only.
            if (game.AllLoaded && game.padselected == 0)
            {
                if (  game.padValid(1) && !game.padValid(2) && !game.padValid(3) && !game.padValid(4))
                {
                    game.padselected = 1;
                }

                if (!game.padValid(1) && game.padValid(2) && !game.padValid(3) && !game.padValid(4))
                {
                    game.padselected = 2;
                }

                if (!game.padValid(1) && !game.padValid(2) && game.padValid(3) && !game.padValid(4))
                {
                    game.padselected = 3;
                }

                if (!game.padValid(1) && !game.padValid(2) && !game.padValid(3) && game.padValid(4))
                {
                    game.padselected = 4;
                }

                if (game.padselected != 0)
                {
                    game.EZSetAlert("Single Pad Found", "Defaulting to available controller", AlertTypes.pad);
                }

            }
            
            // Input never asks for this screen's removal; that comes from `Update`.
            return false;
        }

        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            // Testing `logo_monogame` serves as the sign that the assets are loaded, and `Count ==
            // 0` keeps the logos from being added twice; the order of the adds is their
            // left-to-right order and fade order.
            if (assets.logo_monogame != null && logos.Count == 0)
            {
                logos.Add(assets.logo_monogame);
                logos.Add(assets.logo_directx);
                logos.Add(assets.logo_cscore);
                logos.Add(assets.logo_naudio);
                logos.Add(assets.logo_ogg);

            }

            // `Licensed` is a nullable bool, so both null and false skip the sync.
            if (game.ValleVio.Authenticated == true && game.Licensed == true)
            {
                if (game.ValleVio.Authenticated && !syncinglib)
                {
                    syncinglib = true;
                    // The sync runs on its own thread. The returned task is not kept, so its
                    // result reaches this screen only through the two flags.
                    Task.Factory.StartNew(() => SyncLib(game), TaskCreationOptions.LongRunning);
                }

                if (libSynced)
                {
                    // Timestamped on the first frame the sync is seen done; after more than 4
                    // seconds the next screen is queued (it joins on the next manager update), and
                    // returning true removes this one.
                    if (!timePadFound.HasValue) { timePadFound = DateTime.Now; }
                    if ((DateTime.Now - timePadFound.Value).TotalSeconds > 4)
                    {
                        ScreenManager.AddScreen(new PackSyncScreen(game, false));
                        return true;
                    }
                }
            }

            return false;
        }

        public async Task SyncLib(SelbevexCoreGame game)
        {
            try
            {
                // Fixed 5-second wait before each sync attempt, then a full library sync with the
                // current access token.
                await Task.Delay(5000);
                await game.Library.FullSync(game.ValleVio.AccessToken, game, true);
                libSynced = true;
            }
            catch (Exception)
            {
                // Any exception clears `syncinglib`, so the next `Update` starts a fresh attempt,
                // including another 5-second wait; `libSynced` stays false.
                syncinglib = false;
            }
        }


        /// <summary>
        /// Records the login. It stores the access token in the user settings, notes in
        /// `goodLicenseFound` whether the license check passed, refreshes licenses and saves
        /// settings so the token persists.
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
            // The fade clock starts on the first frame that has logos; before that the logo loop
            // below does not run, because the list is empty.
            if (started == DateTime.MinValue)
            {
                if (logos.Count > 0)
                {
                    started = DateTime.Now;
                }
            }

            SpriteBatchManager.StartBatch();

            // Fits a 4:3 box to the window. `boxHeight` is the horizontal size and `boxWidth` the
            // vertical one. For example, at 1280x720: 0.75*1280 = 960 > 720, so the vertical size
            // becomes 720 and the horizontal size 960; bbposx = (1280-960)/2 = 160 and bbposy = 0.
            float boxHeight = game.rightEdge;
            float boxWidth = 0.75f * game.rightEdge;
            if (boxWidth > game.bottomEdge)
            {
                boxWidth = game.bottomEdge;
                boxHeight = boxWidth / 0.75f;
            }
            int bbposx = (int)((game.rightEdge - boxHeight) / 2);
            int bbposy = (int)((game.bottomEdge - boxWidth) / 2);
            

            SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), new Color(new Vector3(0.09375f, 0.09375f, 0.09375f)));
            SpriteBatchManager.SpriteBatch.Draw(splash, new Rectangle(bbposx, bbposy, (int)boxHeight, (int)boxWidth), Color.White);

            // Shown only when the license state is known and false; a null state shows nothing.
            if (game.Licensed.HasValue && game.Licensed.Value == false)
            {
                Vector2 position = new Vector2(game.rightEdge / 2f - assets.largeText.MeasureString("Cannot find a valid license for this version").X / 2, game.bottomEdge / 3 * 2);
                SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, "Cannot find a valid license for this version", position, Color.White);
            }

            SpriteFont f = assets.sbfont;
            string[] texts = new string[] { "Copyright 2020 Alex Sample.", "Loops are copyright by their respective authors.",
                                            "Some features may not always be available due to the requirement", "of hosted servers that may have downtime or may be retired" };
            for (int i = 0; i < texts.Length; i++)
            {
                float scaleFactor = 0.65f;
                string text = texts[i];
                Vector2 position = new Vector2(game.rightEdge / 2f - (f.MeasureString(text) * new Vector2(scaleFactor, scaleFactor)).X / 2, game.bottomEdge / 4 * 3 + 15 * i);
                SpriteBatchManager.SpriteBatch.DrawString(f, text, position, Color.White, 0, Vector2.Zero, new Vector2(scaleFactor, scaleFactor), SpriteEffects.None, 1);
            }

            int idx = 0;
            // Logo n (1-based) starts fading at n*300 ms (div/5) and reaches full opacity 1500 ms
            // later. For example, at dif = 900, logo 2 gets fin = 900-600 = 300 and per = 0.2; fin
            // is clamped to 0..1500.
            int dif = (int)(DateTime.Now - started).TotalMilliseconds;
            int div = 1500;
            foreach (var rect in logos)
            {
                idx++;
                int fin = dif - div / 5 * idx;

                if (fin > div)
                {
                    fin = div;
                }
                if (fin < 0)
                {
                    fin = 0;
                }

                float per = (float)fin / (float)div;

                // Logos are squares one tenth of the box's horizontal size, placed every two slots
                // (`mammaries` = 2), with half a slot of left margin. In the 960 example: size 96,
                // x = 160+48, 160+240, ..., y = 720-96-20 = 604. The y value is measured from the
                // window top, not from bbposy.
                int asize = (int)(boxHeight / 10);
                int mammaries = 2;
                ExtendSpriteBatch.Draw(SpriteBatchManager.SpriteBatch, logos[idx - 1], new Rectangle(bbposx + (asize / 2) + (asize * ((idx-1) * mammaries)), (int)(boxWidth - asize-20), asize, asize), Color.White * per);
            }

            SpriteBatchManager.EndBatch();

            // Drawing never asks for removal.
            return false;
        }
    }
}
