/*
 * Runs the program's Game subclass and wires its subsystems together. The constructor installs a
 * game-thread synchronization context and a resize handler. Initialize sets up the graphics
 * device, the shared content manager and a fixed 16 ms timestep. LoadContent loads fonts, language
 * word lists and images, shows a loading splash and starts a delayed async startup that loads
 * settings, refreshes the library and logs in if needed; its login callbacks set the license flag.
 * Each frame, Update runs posted work, updates the online client and screens, and checks for
 * updates once a minute, while Draw applies full-screen changes, runs queued pack-storage actions
 * and draws the screens and progress overlay.
 */
#define DEBUG

using EZStorage;

using dorvezo;
using selbevex.AudioEngine;
using selbevex.Screens;
using static dorvezo.TriggerFX;
using selbevex.valleVio;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using BriroLin;

using SolmeTro;
using selbevex.Helpers;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Color = Microsoft.Xna.Framework.Color;
using Graphics = Microsoft.Xna.Framework.Graphics;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Size = System.Drawing.Size;

namespace selbevex
{
    /// <summary>
    /// Main entry point of program / it create all class objects and make with graphics codes.
    /// </summary>
    public class SelbevexCoreGame : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Opened once, when the type is first used, and shared: the save device and the file
        /// system built in LoadImages both use this same store.
        /// </summary>
        private static IsolatedStorageFile IS = GetUserStoreAsAppropriateForCurrentPlatform();

        private Graphics.RenderTarget2D visBuffer1, seqbuffer;

        public static bool avoidpopups = false;

        public dorvezo.TriggerFX.Manager TriggerFXManager;
        /// <summary>
        /// Set to the newest instance by the constructor, which gives static code a way back to the
        /// running game.
        /// </summary>
        public static SelbevexCoreGame GameShortCut;
        public AudioCore AudioCore;

        public valleVioCore ValleVio;
        public NGPackStorage NGPackStorage;
        public SaveDevice saveDevice;

        public static TransparentFileSystem TFS;

        public float StaticVolumeBoost = 1.3f;

        /// <summary>
        /// DoLoadSettings replaces this whole object, so a reference kept elsewhere still points at
        /// the old settings after a load.
        /// </summary>
        public Settings Settings = new Settings();
        public LibraryManager Library = new LibraryManager();

        public static System.DateTime[] fileDates = new System.DateTime[1024];

        public Assets Assets = new Assets();

        /// <summary>
        /// Returns the isolated store scoped to the current user and application domain; the static
        /// IS field calls it once.
        /// </summary>
        public static IsolatedStorageFile GetUserStoreAsAppropriateForCurrentPlatform()
        {
            return IsolatedStorageFile.GetUserStoreForDomain();
        }

        public class AuditionData
        {
            public Guid Pack;
            public string Type;
            public Guid Loop;
            public int Slice;

            public AuditionData(Guid p, string t, Guid l, int s)
            {
                Pack = p;
                Type = t;
                Loop = l;
                Slice = s;
            }
        }

        public class ToLoadInfo
        {
            public int ChanType;
            public int PackNumber;
            public int LoopNumber;
            public int SliceNumber;

            public ToLoadInfo(int chanType, int packNumber, int loopNumber, int sliceNumber)
            {
                ChanType = chanType;
                PackNumber = packNumber;
                LoopNumber = loopNumber;
                SliceNumber = sliceNumber;
            }
        }

        public class MenuItem
        {
            public string Text { get; set; }
            public string SubText { get; set; }
            public bool? CheckBox { get; set; }
            public textureStor.unit Image { get; set; }
            public Action Action { get; set; }
            public int? ArrowClause { get; set; }

            public MenuItem()
            {
            }

            /// <summary>
            /// A positive mtbox makes the item a checkbox that is checked only when mtbox is 1: 1
            /// gives true, 2 gives false, and 0 or a negative value leaves CheckBox null. Action
            /// captures marg, so invoking it later calls menuAction with the argument given here. A
            /// blank or whitespace subtext leaves SubText null.
            /// </summary>
            public MenuItem(textureStor.unit mimg, string mtext, string msubtext, MenuAction menuAction, short marg, short mtbox, int? arrowClause = null)
            {
                Text = mtext;

                if (!string.IsNullOrWhiteSpace(msubtext)) SubText = msubtext;

                if (menuAction != null)
                    Action = () => { menuAction?.Invoke(marg); };

                if (mtbox > 0)
                    CheckBox = (mtbox == 1);

                if (arrowClause != null)
                    ArrowClause = arrowClause;
            }

            /// <summary>
            /// Works like the short overload, except that CheckBox is set in every case, so an item
            /// built this way always carries a checkbox value.
            /// </summary>
            public MenuItem(textureStor.unit mimg, string mtext, string msubtext, MenuAction menuAction, short marg, bool mtbox, int? arrowClause = null)
            {
                Text = mtext;

                if (!string.IsNullOrWhiteSpace(msubtext)) SubText = msubtext;

                if (menuAction != null)
                    Action = () => { menuAction?.Invoke(marg); };

                CheckBox = mtbox;
                if (arrowClause != null)
                    ArrowClause = arrowClause;
            }
        }

        /// <summary>
        /// Comma-separated language codes. LoadContent splits them and loads one word list per
        /// code, and each code's position becomes its row in wordlist.
        /// </summary>
        private string languagelist = "en,fr,de,es,ja,it";

        private string[] languagelistarray;

        public GamePadState currentState;

        public int padselected = 0;

        private string[] AutomationTypeNames = new string[5];

        private string[] foldername = new string[6];

        private int[,] loadlist = new int[16, 2];

        private string[] prettyname = new string[9];

        private RenderTarget2D screenTarget;

        private string[] channelname = new string[20];

        private int LoadingCount = 0;
        public ExtendedContentManager NPC;

        public bool AllLoaded = false;

        public SpriteBatchManager spriteBatch;

        public int rightEdge = 1280;
        public int bottomEdge = 720;
        private Graphics.RenderTarget2D colorBuffer;
        private GraphicsDeviceManager graphics;

        private SpriteBatch COREspriteBatch;

        public Graphics.Texture2D pixel;

        private SpriteFont smallerText;

        public int cursX = 0;

        private Graphics.RenderTarget2D visBuffer0;

        public SongData MasterSong = new SongData(true);
        public bool playMode = false;

        private int actualRightEdge = 1366;

        private int actualBottomEdge = 768;
        /// <summary>
        /// Starts at construction time, so Update runs its first update check a little over 60
        /// seconds after the game is created.
        /// </summary>
        private DateTime lastUpdateCheck = System.DateTime.Now;

        public bool? Licensed = false;
        public UpdateChecker UpdateChecker;
        /// <summary>
        /// The constructor installs this as the thread's SynchronizationContext, and Update calls
        /// RunPosted every frame to run the work posted to it.
        /// </summary>
        private readonly GameSynchronizationContext gameThreadContext = new GameSynchronizationContext();
        public UserSettings UserSettings = new UserSettings();
        public Content content;
        public string RenderFile;
        public string AutoLoadFile;
        public bool UnsavedChanges;
        public bool DiscordConnected;
        public bool RamLimited;
        public ProModels.ProSong ProSong;

        public string WindowTitle
        {
            get { return Window.Title; }
            set { Window.Title = value; }
        }

        /// <summary>
        /// Only flips the setting and saves it. On the next frame, Draw sees that
        /// Settings.FullScreen differs from the device state and applies the switch.
        /// </summary>
        public void ToggleFullScreen()
        {
            Settings.FullScreen = !Settings.FullScreen;
            DoSaveSettings();
        }

        public SelbevexCoreGame()
        {
            // Set first, so awaits started on this thread, such as those in DelayedStartup, post
            // their continuations here and resume inside Update.
            SynchronizationContext.SetSynchronizationContext(gameThreadContext);
            ProgressManager.game = this;
            UpdateChecker = new UpdateChecker(this);
            GameShortCut = this;
            this.graphics = new GraphicsDeviceManager(this);

            Graphics.DisplayMode mode = Graphics.GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

            saveDevice = new SaveDevice();
            saveDevice.StorageFile = IS;
            // Content root during construction only; LoadContent changes it to NonPackContent
            // before any fonts load.
            Content.RootDirectory = "C";
            this.Window.AllowUserResizing = true;
            // Keeps rightEdge, bottomEdge and the back buffer in step with the window and stores
            // the new size so DoLoadSettings can restore it. Every resize event rewrites both
            // settings files.
            this.Window.ClientSizeChanged += (object sender, EventArgs args) =>
            {
                Debug.WriteLine(args);
                Debug.WriteLine(Window.ClientBounds);
                rightEdge = Window.ClientBounds.Width;
                bottomEdge = Window.ClientBounds.Height;

                if (graphics.PreferredBackBufferWidth != rightEdge || graphics.PreferredBackBufferHeight != bottomEdge) // DesktopGL raises this again from ApplyChanges while full screen toggles
                {
                    graphics.PreferredBackBufferWidth = rightEdge;
                    graphics.PreferredBackBufferHeight = bottomEdge;
                    graphics.ApplyChanges();
                }
                Settings.WindowWidth = Window.ClientBounds.Width;
                Settings.WindowHeight = Window.ClientBounds.Height;
                DoSaveSettings();
            };
        }

        /// <summary>
        /// Indexed by language position, then line number: row k holds the lines of the k-th code
        /// in languagelist, up to 200 lines each.
        /// </summary>
        public static string[,] wordlist = new string[10, 200];
        public static string LoadingMessage = "";

        #region Popups

        public enum ModeSwitch
        {
            Sequencer = 1,
            Automation = 2,
            BigMenu = 3,
            Menu = 4,
            ContextMenu = 10,
            Mixer = 33,
            Vis = 99,
            Credits = 100
        }

        /// <summary>
        /// Shows the alert only while avoidpopups is false; DoSaveSettings sets that flag back to
        /// false.
        /// </summary>
        public void EZSetAlert(string msg1, string msg2, Texture2D icon)
        {
            if (!avoidpopups)
                Messaging.NewMessage(msg1, msg2, icon, 0);
        }

        #endregion

        #region Central

        public DiscordManager DiscordManager { get; internal set; }

        #endregion

        #region Event-Handler

        public bool ErrorPopUp { get; internal set; }

        #endregion Event-Handler

        /// <summary>
        /// Runs before LoadContent. The ExtendedContentManager is created here, shared through
        /// Solids.DefaultContentManager, and passed to Content.Init before any graphics settings
        /// change.
        /// </summary>
        protected override void Initialize()
        {
            ValleVio = new valleVioCore(this);
            MasterSong = new SongData(true); //force initialize

            Solids.DefaultContentManager = NPC = new ExtendedContentManager(GraphicsDevice, new ContentManager(Services, "Content"));

            (content = new Content(NPC)).Init();
            graphics.PreferMultiSampling = false;
            graphics.SynchronizeWithVerticalRetrace = false;
            
            var ad = GraphicsDevice;

            graphics.PreferredBackBufferWidth = this.Window.ClientBounds.Width;
            graphics.PreferredBackBufferHeight = this.Window.ClientBounds.Height;
            graphics.IsFullScreen = false;
            // With a fixed step of 16 ms, Update targets about 62.5 calls per second (1000 / 16).
            IsFixedTimeStep = true;
            int msx = 16;

            TargetElapsedTime = new TimeSpan(0, 0, 0, 0, msx);
            graphics.ApplyChanges();

            System.Threading.Thread.Sleep(10);
            // Fixed at 1920 by 1080, whatever the window size.
            screenTarget = new Graphics.RenderTarget2D(base.GraphicsDevice, 1920, 1080);
            // Takes the back buffer's size and formats as they stand right after ApplyChanges, so
            // it matches the window size at start-up and is not rebuilt on later resizes.
            colorBuffer = new Graphics.RenderTarget2D(base.GraphicsDevice, GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight, false, GraphicsDevice.PresentationParameters.BackBufferFormat, GraphicsDevice.PresentationParameters.DepthStencilFormat);
            base.GraphicsDevice.SetRenderTarget(colorBuffer);
            rightEdge = GraphicsDevice.PresentationParameters.BackBufferWidth;

            this.IsMouseVisible = true;
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // The Content.Load calls below resolve their assets under this folder.
            Content.RootDirectory = "NonPackContent";
            SetupRenderTargets();

            TriggerFXManager = new Manager();
            TriggerFXManager.Init();

            // Create a new SpriteBatch, which can be used to draw textures.
            COREspriteBatch = new SpriteBatch(GraphicsDevice);

            // Wraps the single SpriteBatch created above and is shared with other code through
            // Solids.SpriteBatchManager.
            spriteBatch = Solids.SpriteBatchManager = new SpriteBatchManager(COREspriteBatch);

            // A 1×1 white sRGB texture. Draw hands it to Solids.BlankTexture once it exists.
            pixel = new Texture2D(GraphicsDevice, 1, 1, false, Graphics.SurfaceFormat.ColorSRgb);
            Graphics.Texture2D pixel2 = new Texture2D(GraphicsDevice, 1, 1, false, Graphics.SurfaceFormat.Color);
            int[] pixels = new int[] { (int)Color.White.PackedValue };

            pixel.SetData(pixels, 0, pixel.Width * pixel.Height);


            // Splitting gives six codes; GetUpperBound(0) is 5, so the loop loads languages 0 to
            // 5.
            languagelistarray = languagelist.Split(Convert.ToChar(","));

            for (int k = 0; k <= languagelistarray.GetUpperBound(0); k++)
            {
                LoadLanguage(k);
            }

            Assets.esfont = Content.Load<SpriteFont>("epicsmall");

            Assets.sbfont = Content.Load<SpriteFont>("SpriteFont4");

            Assets.textule = Content.Load<SpriteFont>("SpriteFont1");

            Assets.TextEntryFont = Content.Load<SpriteFont>("TextEntryFont");

            Assets.largeText = Content.Load<SpriteFont>("SpriteFont2");

            Assets.uberlargeText = Content.Load<SpriteFont>("SpriteFont5");

            smallerText = Content.Load<SpriteFont>("SpriteFont3");
            AlertComponents.Initialize(NPC, Assets.largeText, smallerText);

            Assets.AutoLineColor[0] = Color.Green;
            Assets.AutoLineColor[1] = Color.Red;
            Assets.AutoLineColor[2] = Color.CornflowerBlue;
            Assets.AutoLineColor[3] = Color.Yellow;
            Graphics.PresentationParameters pp = GraphicsDevice.PresentationParameters;
            GraphicsDevice.SetRenderTarget(colorBuffer);

            // LoadImages contains no await, so it runs to completion here before the splash screen
            // is added. Any exception it throws is stored in the returned Task instead of being
            // raised at this call.
            LoadImages();
            ScreenManager.AddScreen(new LoadingSplashScreen(Assets));

            DelayedStartup();
        }

        /// <summary>
        /// Spreads startup work across frames: settings load after 100 ms, the library refreshes
        /// about 2.1 s in, and login is tried about 4.1 s in. Being async void, it returns to
        /// LoadContent at the first await, and each later step resumes through the game-thread
        /// context.
        /// </summary>
        private async void DelayedStartup()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100));
            DoLoadSettings();
            DiscordManager = Solids.DiscordManager;

            await Task.Delay(TimeSpan.FromSeconds(2));
            Library.RefreshLocal();

            await Task.Delay(TimeSpan.FromSeconds(2));
            // DoLoadSettings may already have authenticated from a saved token; if so, no
            // interactive login is started.
            if (!ValleVio.Authenticated)
            {
                try
                {
                    // LoggedIn runs as the success callback, with this game instance as its
                    // argument.
                    ValleVio.Login(() => LoggedIn(this), Assets);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message); // the valleVio client has shown its "Cant Create CNX" alert
                }
            }
        }

        /// <summary>
        /// Copies the access token into Settings and saves it, so the next DoLoadSettings can
        /// authenticate without a login. Licensed becomes true only when the license check passes
        /// and is left as it was otherwise.
        /// </summary>
        private void LoggedIn(SelbevexCoreGame game)
        {
            Messaging.NewMessage("Logged in to selbevex central",
                $"Welcome, {game.ValleVio.UserName}! Good to have you.",
                AlertTypes.saxamaboom,
                0
            );

            game.Settings.ECAccessToken = game.ValleVio.AccessToken;

            if (game.ValleVio.IsMyLicenseOk())
            {
                game.Licensed = true;
                Messaging.NewMessage("Valid license found",
                    $"Full functionality unlocked",
                    AlertTypes.happyface,
                    0
                    );
            }
            else
            {
                Messaging.NewMessage("No license found",
                    $"Full functionality locked",
                    AlertTypes.sadface,
                    0
                    );
            }

            game.UpdateLicenses();

            game.DoSaveSettings();
        }

        /// <summary>
        /// All three targets take the back buffer's current size. The two vis buffers use
        /// PreserveContents, so their pixels survive switching render targets; seqbuffer uses the
        /// default usage. Each target is cleared to black.
        /// </summary>
        private void SetupRenderTargets()
        {
            Graphics.PresentationParameters pp = GraphicsDevice.PresentationParameters;

            visBuffer0 = new Graphics.RenderTarget2D(base.GraphicsDevice,
                                                     pp.BackBufferWidth,
                                                     pp.BackBufferHeight,
                                                     false,
                                                     Graphics.SurfaceFormat.Color,
                                                     pp.DepthStencilFormat,
                                                     pp.MultiSampleCount,
                                                     Graphics.RenderTargetUsage.PreserveContents);

            visBuffer1 = new Graphics.RenderTarget2D(base.GraphicsDevice,
                                                     pp.BackBufferWidth,
                                                     pp.BackBufferHeight,
                                                     false,
                                                     Graphics.SurfaceFormat.Color,
                                                     pp.DepthStencilFormat,
                                                     pp.MultiSampleCount,
                                                     Graphics.RenderTargetUsage.PreserveContents);
            seqbuffer = new Graphics.RenderTarget2D(base.GraphicsDevice,
                                        pp.BackBufferWidth,
                                        pp.BackBufferHeight);
            GraphicsDevice.SetRenderTarget(visBuffer0);
            GraphicsDevice.Clear(Color.Black);
            GraphicsDevice.SetRenderTarget(visBuffer1);
            GraphicsDevice.Clear(Color.Black);
            GraphicsDevice.SetRenderTarget(seqbuffer);
            GraphicsDevice.Clear(Color.Black);
            // Null selects the back buffer again, so later drawing does not land in seqbuffer.
            GraphicsDevice.SetRenderTarget(null);
        }

        /// <summary>
        /// Builds the file system from the manifest, fills the fixed name tables for folders,
        /// categories, channels, automation and filter types, then creates pack storage and loads
        /// the channel type masks and the assets.
        /// </summary>
        private async Task LoadImages()
        {
            string mnf = File.ReadAllText(Helpers.PathHelper.FixPath(@"c\manifest.manifest"));

            // Removing \n and splitting on \r turns CRLF text into one entry per line:
            // "a\r\nb\r\n" becomes "a", "b" and a trailing empty entry. A file with only \n
            // endings stays a single entry.
            List<string> mfs = mnf.Replace("\n", "").Split('\r').ToList();
            TFS = new TransparentFileSystem(mfs, IS);

            List<KeyValuePair<string, TransparentFileSystem.TFSFile>> list = TFS.RootFolder.Folders["tricks"].Files.ToList();

            List<string> atypes = TFS.RootFolder.Folders["tricks"].Directory("");

            SelbevexCoreGame.LoadingMessage = "Setting Up";
            foldername[0] = "breaks";
            foldername[1] = "lead";
            foldername[2] = "bass";
            foldername[3] = "atmos";
            foldername[4] = "vocals";
            foldername[5] = "oneshot";

            prettyname[0] = "Drums";
            prettyname[1] = "Leads";
            prettyname[2] = "Bass";
            prettyname[3] = "Atmospherics";
            prettyname[4] = "Vocals";
            prettyname[5] = "Sound Effects";

            // Fills indices 0 to 15 of the 20 slots: three channels each for breaks, lead, bass
            // and atmos, then two vocals and two one-shot channels.
            channelname[0] = "Breaks 1";
            channelname[1] = "Breaks 2";
            channelname[2] = "Breaks 3";

            channelname[3] = "Lead 1";
            channelname[4] = "Lead 2";
            channelname[5] = "Lead 3";
            channelname[6] = "Bass 1";

            channelname[7] = "Bass 2";
            channelname[8] = "Bass 3";
            channelname[9] = "Atmos 1";
            channelname[10] = "Atmos 2";
            channelname[11] = "Atmos 3";

            channelname[12] = "Vocals 1";
            channelname[13] = "Vocals 2";
            channelname[14] = "OneShots 1";
            channelname[15] = "OneShots 2";

            AutomationTypeNames[0] = "Volume";
            AutomationTypeNames[1] = "RedFilt";
            AutomationTypeNames[2] = "BlueFilt";
            AutomationTypeNames[3] = "Echo";
            AutomationTypeNames[4] = "woah";

            // FilterTypeNames is declared below this method, but field initializers run at
            // construction, so the array already exists here.
            FilterTypeNames[0] = "LowPass";
            FilterTypeNames[1] = "HighPass";
            FilterTypeNames[2] = "RateCrush";
            FilterTypeNames[3] = "BitCrush";
            FilterTypeNames[4] = "Clipper";

            NGPackStorage = new NGPackStorage(this);

            SelbevexCoreGame.LoadingMessage = "Loading Image Slider";
            loadChannelTypes(0);

            for (int by = 0; by < 15; by++)
            {
                loadlist[by, 0] = -1;
                loadlist[by, 1] = -1;
            }

            Debug.WriteLine("Loading count reached:" + LoadingCount);
            SelbevexCoreGame.LoadingMessage = "";
            // Assets load through the shared ExtendedContentManager, not the built-in Content
            // manager.
            Assets.Load(NPC);
        }

        private string[] FilterTypeNames = new string[5];

        /// <summary>
        /// Reads the language file line by line into row langid of wordlist, starting at column 0.
        /// A missing file leaves the row null, and a file longer than 200 lines throws
        /// IndexOutOfRangeException on its 201st line.
        /// </summary>
        private void LoadLanguage(int langid)
        {
            string filepath = Helpers.PathHelper.FixPath("C\\Languages\\" + languagelistarray[langid] + ".txt");

            if (File.Exists(filepath))
            {
                FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);

                StreamReader sr = new StreamReader(fs);
                string s;
                int currentlw = -1;
                while (!sr.EndOfStream)
                {
                    currentlw++;
                    s = sr.ReadLine();

                    wordlist[langid, currentlw] = s;
                }
            }
        }

        /// <summary>
        /// For each of the six channel type masks, removes the old texture from Content.TSList and
        /// then loads the replacement from the folder numbered by folder; with folder 0, mask m
        /// loads from channelType\0\m.
        /// </summary>
        private void loadChannelTypes(int folder)
        {
            for (int m = 0; m < 6; m++)
            {
                selbevex.Content.TSList.Remove(Assets.ctypemask[m]);

                Assets.ctypemask[m] = NPC.ContentLoad(@"Interface\GuiImages\channelType\" + folder + @"\" + Convert.ToString(m));
            }
        }

        protected override void Update(GameTime gameTime)
        {
            // Runs first, so state changed by async startup work is visible to ValleVio and the
            // screens in the same frame.
            gameThreadContext.RunPosted();
            ValleVio.Update();

            ScreenManager.Update(gameTime, this);

            // Checks at most once a minute; lastUpdateCheck moves forward only when a check runs.
            if ((DateTime.Now - lastUpdateCheck).TotalSeconds > 60)
            {
                lastUpdateCheck = DateTime.Now;
                UpdateChecker.CheckRun();
            }
        }

        /// <summary>
        /// Blocks the calling thread, yielding with Sleep(0), until any previous AudioCore's render
        /// thread has stopped, then replaces it with a new AudioCore that starts at renderPos.
        /// </summary>
        public void PlaySong(int renderPos)
        {
            if (AudioCore != null)
            {
                while (AudioCore.RenderThreadRunning)
                {
                    System.Threading.Thread.Sleep(0);
                }
            }

            AudioCore = new AudioCore(this, renderPos, false);
        }

        /// <summary>
        /// Any exception from Stop is swallowed, so playMode is cleared in every case.
        /// </summary>
        public void StopSong()
        {
            try
            {
                AudioCore?.Stop();
            }
            catch
            { }
            playMode = false;
        }

        /// <summary>
        /// padnum 2, 3 and 4 select those players; any other value, including 1, uses player one. A
        /// pad counts only if it is connected, its type string matches neither listed value, and it
        /// reports a right X stick, a right shoulder button and a left stick button. Any failed
        /// check makes the result false.
        /// </summary>
        public bool padValid(int padnum)
        {
            bool b_isPadValid = false;
            PlayerIndex TemppadNumIndex = PlayerIndex.One;
            if (padnum == 2)
            {
                TemppadNumIndex = PlayerIndex.Two;
            }
            if (padnum == 3)
            {
                TemppadNumIndex = PlayerIndex.Three;
            }
            if (padnum == 4)
            {
                TemppadNumIndex = PlayerIndex.Four;
            }
            if (GamePad.GetState(TemppadNumIndex).IsConnected)
            {
                b_isPadValid = true;
            }
            if (GamePad.GetCapabilities(TemppadNumIndex).GamePadType.ToString() == "23")
            {
                b_isPadValid = false;
            }
            if (GamePad.GetCapabilities(TemppadNumIndex).GamePadType.ToString() == "15")
            {
                b_isPadValid = false;
            }
            if (GamePad.GetCapabilities(TemppadNumIndex).HasRightXThumbStick == false)
            {
                b_isPadValid = false;
            }
            if (GamePad.GetCapabilities(TemppadNumIndex).HasRightShoulderButton == false)
            {
                b_isPadValid = false;
            }
            if (GamePad.GetCapabilities(TemppadNumIndex).HasLeftStickButton == false)
            {
                b_isPadValid = false;
            }
            return b_isPadValid;
        }

        public string settingsfilename = "eee2_v1M.Settings";
        public string usersettingsfilename = "eee2_v1M.UserSettings";

        /// <summary>
        /// Returns the name unchanged, so the settings files resolve against the current working
        /// directory.
        /// </summary>
        public string saveDeviceBuildPath(string inp1)
        {
            return inp1;
        }

        /// <summary>
        /// Receives the song file path as an object, in the shape of a thread start parameter. It
        /// waits 100 ms, then replaces MasterSong with the deserialised song; an empty path leaves
        /// MasterSong as it is.
        /// </summary>
        public void DoLoadGameThread(object args)
        {
            System.Threading.Thread.Sleep(100);

            string fulltxt = (string)args;
            if (fulltxt != "")
            {
                var ld = File.ReadAllText(fulltxt);

                MasterSong = JsonConvert.DeserializeObject<SongData>(ld);
            }
        }

        /// <summary>
        /// Stops each channel's current sound, loads Settings and UserSettings from their JSON
        /// files, applies a packs.txt override, tries to resume the session from a saved access
        /// token and restores the saved window size.
        /// </summary>
        public void DoLoadSettings()
        {
            playMode = false;

            for (int i1 = 0; i1 < MasterSong.Channels.Count; i1++)
            {
                if (MasterSong.Channels[i1].CurrentlyPlaying != null)
                {
                    MasterSong.Channels[i1].CurrentlyPlaying.Stop(true);
                }
            }

            // A missing settings file gives default Settings, which reach disk only when
            // DoSaveSettings is next called.
            if (!File.Exists(saveDeviceBuildPath(settingsfilename)))
            {
                Settings = new Settings();

                EZSetAlert("Settings Created", "and have been applied", AlertTypes.disk);
            }
            else
            {
                var ns = saveDeviceBuildPath(settingsfilename);
                var txt = File.ReadAllText(ns);

                Settings = JsonConvert.DeserializeObject<Settings>(txt);

                EZSetAlert("Settings Loaded", "and have been applied", AlertTypes.disk);
            }

            // Without the user settings file, the current UserSettings object is kept.
            if (File.Exists(saveDeviceBuildPath(usersettingsfilename)))
            {
                UserSettings = JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(saveDeviceBuildPath(usersettingsfilename)));
            }

            // If present in the working directory, packs.txt replaces the pack storage location
            // with its whole text, including any trailing newline.
            if (File.Exists("packs.txt"))
            {
                var text = File.ReadAllText("packs.txt");

                Settings.PackStorageLocation = text;
            }

            cursX = 0;

            playMode = false;

            for (int i1 = 0; i1 < MasterSong.Channels.Count; i1++)
            {
                if (MasterSong.Channels[i1].CurrentlyPlaying != null)
                {
                    MasterSong.Channels[i1].CurrentlyPlaying.Stop(true);
                }
            }

            // Tries the saved token with AutoLogIn as the callback. If setting the token or
            // authenticating throws, the token is cleared and saved, so the next start does not
            // try it again.
            if (!string.IsNullOrWhiteSpace(Settings.ECAccessToken))
            {
                try
                {
                    ValleVio.AccessToken = Settings.ECAccessToken;
                    ValleVio.Authenticate(AutoLogIn);
                }
                catch
                {
                    Settings.ECAccessToken = "";
                    DoSaveSettings();
                }
            }

            // The size is restored only when both dimensions are positive and the game is
            // windowed; Draw sets the size for full screen.
            if (Settings.WindowHeight > 0 &&
                Settings.WindowWidth > 0)
            {
                if (!Settings.FullScreen)
                {
                    graphics.PreferredBackBufferWidth = Settings.WindowWidth;
                    graphics.PreferredBackBufferHeight = Settings.WindowHeight;
                    graphics.ApplyChanges();
                }
            }
        }

        /// <summary>
        /// Runs after a saved token authenticates and handles the license the same way LoggedIn
        /// does, but does not save settings, because the token is already stored.
        /// </summary>
        private void AutoLogIn()
        {
            Messaging.NewMessage("Logged back in to selbevex central",
                $"Welcome back {ValleVio.UserName}!",
                AlertTypes.saxamaboom,
                0
            );
            if (ValleVio.IsMyLicenseOk())
            {
                Licensed = true;
                Messaging.NewMessage("Valid license found",
                    $"Full functionality unlocked",
                    AlertTypes.happyface,
                    0
                    );
            }
            else
            {
                Messaging.NewMessage("No license found",
                    $"Full functionality locked",
                    AlertTypes.sadface,
                    0
                    );
            }

            UpdateLicenses();
        }

        public void UpdateLicenses()
        {
        }

        /// <summary>
        /// Saves, then turns alerts back on in case avoidpopups had been used to suppress them.
        /// </summary>
        public void DoSaveSettings()
        {
            DoSaveSettingsNew();
            avoidpopups = false;
        }

        public void DoSaveSettingsNew()
        {
            // Each call overwrites both files in full; if the first write throws, the user
            // settings file is not written.
            File.WriteAllText(saveDeviceBuildPath(settingsfilename), JsonConvert.SerializeObject(Settings));
            File.WriteAllText(saveDeviceBuildPath(usersettingsfilename), JsonConvert.SerializeObject(UserSettings));
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Refreshed from the client bounds every frame; a full-screen switch below may then
            // override them.
            rightEdge = Window.ClientBounds.Width;
            bottomEdge = Window.ClientBounds.Height;

            // Applies a pending full-screen toggle. Full screen takes the display mode's size;
            // windowed mode returns to 1366 by 768, not to the last saved window size.
            if (Settings.FullScreen != graphics.IsFullScreen)
            {
                graphics.IsFullScreen = Settings.FullScreen;

                if (Settings.FullScreen)
                {
                    graphics.PreferredBackBufferWidth = graphics.GraphicsDevice.DisplayMode.Width;
                    graphics.PreferredBackBufferHeight = graphics.GraphicsDevice.DisplayMode.Height;
                    rightEdge = graphics.GraphicsDevice.DisplayMode.Width;
                    bottomEdge = graphics.GraphicsDevice.DisplayMode.Height;
                }
                else
                {
                    graphics.PreferredBackBufferWidth = 1366;
                    graphics.PreferredBackBufferHeight = 768;
                    rightEdge = 1366;
                    bottomEdge = 768;
                }
                graphics.ApplyChanges();
            }

            // Publishes the white pixel once it exists and leaves any texture already set in
            // place.
            if (Solids.BlankTexture == null && pixel != null)
                Solids.BlankTexture = pixel;

            // The count is read without the lock as a quick check. The list is copied and cleared
            // under the lock, and the actions run after it is released, so an action that queues
            // more work does not block this frame. Work added after the copy runs on the next
            // frame.
            if (NGPackStorage?.NonDrawActions.Count > 0)
            {
                List<Action> todo;
                lock (NGPackStorage.NonDrawActions)
                {
                    todo = NGPackStorage.NonDrawActions.ToList();
                    NGPackStorage.NonDrawActions.Clear();
                }
                foreach (var item in todo)
                {
                    item.Invoke();
                }
            }

            // Screens draw straight onto the back buffer, which is cleared to black first; the
            // progress overlay is drawn last, so it appears on top of the screens.
            graphics.GraphicsDevice.SetRenderTarget(null);
            graphics.GraphicsDevice.Clear(Color.Black);

            ScreenManager.Draw(gameTime, this);

            ProgressManager.Draw(this);
        }

        #region Central

        public static bool quitGame = false;

        /// <summary>
        /// Shows a dialog naming the product and its sales pitch. Confirming opens the product's
        /// store page, built from product.Id, in the browser; cancelling only writes a debug line.
        /// </summary>
        public void ShowMissingProductUi(global::valleVio.DataModels.NGProduct product)
        {
            var sb = this.spriteBatch;
            var game = this;
            DialogScreen.DialogParams dialogParams;
            dialogParams = new DialogScreen.DialogParams();
            dialogParams.Title = $"Missing product: {product.Name}";
            dialogParams.Body =
                $"To load this song, you need a license for '{product.Name}'.\r\n" +
                $"About this product:\r\n\r\n{product.SalesPitch}\r\n\r\n" +
                $"Do you want to go to selbevex central\r\nto obtain a license for this product?";
            dialogParams.OkayAction = () =>
            {
                var url = string.Format("http://www.musicstore.example/store/product/{0}", product.Id);
                url.OpenBrowser();
            };
            dialogParams.CancelAction = () =>
            {
                Debug.WriteLine("Cancelled");
            };

            ScreenManager.AddScreen(new DialogScreen(game, dialogParams));
        }

        #endregion Central
    }
}
