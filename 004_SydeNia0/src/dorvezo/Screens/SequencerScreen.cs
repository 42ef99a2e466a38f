/*
 * Runs the sequencer screen: each frame's Update feeds master output into the visualiser, loads a
 * remembered song once, and applies any requested mode change, while Draw recomputes how many
 * columns and channels fit and keeps the cursor and scroll offsets in range before drawing.
 * UpdateInput reads mouse and pad/keyboard state, handles the channel header column (mute, solo,
 * filters, reordering, volume, add/remove), then dispatches to a per-mode handler. Input handlers
 * only set RequestedMode; Update copies it into Mode, so a switch takes effect on the next Update.
 * Column and channel counts computed in Draw are read by the cursor code in later input updates.
 * The file menu and cloud save-as dialog are pushed onto the ScreenManager as separate screens.
 */
using dorvezo;
using dorvezo.Helpers;
using dorvezo.Screens.Menus;
using dorvezo.Screens.Sequencer;
using dorvezo.Screens.Sequencer.Spectrum;
using BriroLin;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen, IScreen
    {

        /// <summary>
        /// Builds the full-screen file menu in a fixed order: New Song first, then Save Song only
        /// when signed in and the song already has a non-blank file name, then Save Song as
        /// whenever signed in, and Open Song last. Each item closes the menu when chosen. When not
        /// signed in, only New Song and Open Song appear.
        /// </summary>
        private void OpenFileMenu(selbevex.Game1 game)
        {
            FullScreenMenu.MenuModel model = new FullScreenMenu.MenuModel
            {
                MenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "New Song",
                        SubText = "Create New Song",
                        Action = () => NewSong(game),
                        CloseOnAction = true
                    }
                }
            };
            
            // Both save entries depend on the signed-in state, so neither appears when not
            // authenticated.
            if (game.ValleVio.Authenticated)
            {
                // Save Song reuses the stored file name, so it is offered only when a file name
                // exists.
                if (!string.IsNullOrWhiteSpace(game.MasterSong.FileName))
                {
                    model.MenuItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>
                    {
                        new ContextMenu.ContextMenuModel.MenuItem
                        {
                            Text = "Save Song",
                            SubText = "Save your song with existing name",
                            Action = () => selbevex.SongData.SaveSong(game.MasterSong.FileName, game.MasterSong),
                            CloseOnAction = true
                        }
                    });
                }
                
                model.MenuItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Save Song as",
                        SubText = "Save your song with a new name",
                        Action = () => selbevex.SongData.SaveSongAs(game.MasterSong),
                        CloseOnAction = true
                    }
                });
            }
        
            model.MenuItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>
            {
                new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Open Song",
                    SubText = "Open a song from disk",
                    Action = () => selbevex.SongData.OpenSong(game),
                    CloseOnAction = true
                }
            });
        
            // The menu is a separate screen pushed on top of this one; the lambdas capture game
            // and run when an item is picked.
            ScreenManager.AddScreen(new FullScreenMenu(spriteBatch, assets, model));
        }

        /// <summary>
        /// Opens a text-entry dialog prefilled with the current song name. On OK the song is
        /// renamed and given a fresh identity before MenuActions.CloudSave runs with the given
        /// path. Cancel only writes a debug line and leaves the song untouched.
        /// </summary>
        public void CloudSaveAs(selbevex.Game1 game, string path)
        {
            ScreenManager.AddScreen(new DialogScreen(spriteBatch, game,
                new DialogScreen.DialogParams{
                    Title = "Chose song name",
                    Body = "Enter a name for your song",
                    StringOkayAction = (string name) =>
                    {
                        // A new Guid is assigned before saving, so the saved copy gets a new UID
                        // instead of keeping the current song's UID.
                        game.MasterSong.UID = Guid.NewGuid();
                        game.MasterSong.Name = name;
                        
                        MenuActions.CloudSave(game,path);
                    },
                    CancelAction = () =>
                    {
                        Debug.WriteLine("Cancelled");
                    },
                    StringPlaceHolder = "Type song name...",
                    StringStarter = game.MasterSong.Name,
                }));
        }

        /// <summary>
        /// Derived from cursorRectangle on each read, so it always reflects the rectangle's current
        /// top-left corner.
        /// </summary>
        private Vector2 cursorPosition => new Vector2(cursorRectangle.X, cursorRectangle.Y);
        private bool drawMouseCursor = false;
        private float scrollOffsetForMiddleButton = 0;
        private Vector2 dotsOffset = new Vector2(0, 0);
        private DateTime aButtonLastPressed = DateTime.MinValue;
        private selbevex.SongUtilities songUtilities = new selbevex.SongUtilities();
        public bool InMixerMode = false;
        private int aButtonHeldCount = 0;
        /// <summary>
        /// Zoom factors scale the base channel height, header width and slice width used by Draw
        /// and by mouse hit-testing.
        /// </summary>
        private float verticalZoom = 1.5f;
        /// <summary>
        /// Setting either zoom re-runs SanityCheckZoom, so values below the minimum never persist.
        /// </summary>
        public float VerticalZoom { 
            get => verticalZoom;
            set
            {
                verticalZoom = value;
                SanityCheckZoom();
            }
        }
        private float horizontalZoom = 1.5f;
        public float HorizontalZoom { 
            get => horizontalZoom;
            set
            {
                horizontalZoom = value;
                SanityCheckZoom();
            }
        }

        /// <summary>
        /// Enforces minimum zooms of 0.86 vertical and 0.5 horizontal, with no upper limit.
        /// Clamping goes through the property setters, which call this method again; that nested
        /// call finds the value already at the minimum and changes nothing, so the recursion stops
        /// after one level.
        /// </summary>
        public void SanityCheckZoom()
        {
            if (VerticalZoom < 0.86f)
            { 
                VerticalZoom = 0.86f;
            }
            
            if (HorizontalZoom < 0.5f)
            {
                HorizontalZoom = 0.5f;
            }

        }

        /// <summary>
        /// Base sizes in pixels before zoom. Draw multiplies channelHeight and channelHeaderWidth
        /// by VerticalZoom and sliceWidth by HorizontalZoom; headerSize is used unscaled as the top
        /// band height.
        /// </summary>
        private float channelHeight = 64;
        private float sliceWidth = 128;
        private float headerSize = 40;
        private int channelHeaderWidth = 159;
        private int _cursX = 0;
        private int _cursY = 0;

        /// <summary>
        /// The setter only clamps negatives to 0. The upper bound, the channel count, is applied in
        /// Draw and the cursor input methods, because the setter has no access to the song.
        /// </summary>
        public int CursY {
            get => _cursY;
            set
            {
                _cursY = value;
                if (_cursY < 0) _cursY = 0;
            }
        }

        /// <summary>
        /// Like CursY, only negatives are clamped here. Horizontal scrolling to keep the cursor
        /// visible is handled in UpdateInputCursorPos.
        /// </summary>
        public int CursX 
        {
            get => _cursX;
            set
            {
                _cursX = value;
                if (_cursX < 0) _cursX = 0;
            }
        }
        public int MouseCursY = 0;
        public int MouseCursX = 0;
        public int MouseCursXSub = 0;
        public int YScrollOffset = 0;
        public int XScrollOffset = 0;

        private int numberOfVisibleColumns = 1;
        public int NumberOfVisibleChannels = 1;

        public bool VizMode = false;
        private float scrollOffset = 0f;
        private bool showAddChannel = false;
        private int loaded = 0;
        /// <summary>
        /// Quarter position (0 to 3) inside the current column, used by
        /// UpdateInputQuarterCursorPos.
        /// </summary>
        private int cursXSubPos = 0;
        /// <summary>
        /// Mode is what the screen currently acts on; RequestedMode is set by input handlers and
        /// copied into Mode during Update.
        /// </summary>
        public SequencerMode Mode = SequencerMode.LoopEditor;
        public SequencerMode RequestedMode = SequencerMode.LoopEditor;
        private int automationSelectHold = 0;
        public int CurrentAutomationEdit = 0;
        public DateTime LastLeftAutomationAdjusted = DateTime.MinValue;
        public DateTime LastRightAutomationAdjusted = DateTime.MinValue;

        public int TriggerFxYCursor = 0;
        public int MouseTriggerFxYCursor = 0;
        /// <summary>
        /// Two-dimensional block of slices held for trigger FX copy and paste; stays null until
        /// something is copied.
        /// </summary>
        public selbevex.SongData.SliceModel[,] TriggerFxCopyBuffer = null;

        /// <summary>
        /// Creates and sets up the spectrum engine, then loads three textures straight from files
        /// under Content using relative paths, so the working directory must contain that folder.
        /// Each file stream is disposed once its texture has been created on the sprite batch's
        /// graphics device.
        /// </summary>
        public SequencerScreen(ExtendedSpriteBatch spriteBatch, selbevex.Assets assets)
        {
            spectrumProvider = new SpectrumEngine();
            spectrumProvider.SetUp();
            
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            using (FileStream stream = File.OpenRead("Content\\dots.png"))
            {
                dots = Texture2D.FromStream(spriteBatch.spriteBatch.GraphicsDevice, stream);
            }
            using (FileStream stream = File.OpenRead("Content\\vizoverlay.png"))
            {
                vizOverlay = Texture2D.FromStream(spriteBatch.spriteBatch.GraphicsDevice, stream);
            }
            using (FileStream stream = File.OpenRead("Content\\tinyLogo.png"))
            {
                tinyLogo = Texture2D.FromStream(spriteBatch.spriteBatch.GraphicsDevice, stream);
            }
        }

        /// <summary>
        /// Per-frame logic. Keeps the two visualiser render targets matched to the window size,
        /// feeds playback audio into the visualiser, loads a remembered song once on the 100th
        /// call, then applies RequestedMode and ends playback when a non-looping song has finished.
        /// </summary>
        public bool Update(GameTime gameTime, selbevex.Game1 game)
        {
            var fftVis = game.Settings.FFTVis;
            loaded++;
            
            // The render targets are rebuilt when missing or when the window edges no longer match
            // their size, so a resize gives fresh full-size targets.
            if (previousViz1 == null || previousViz2 == null || 
                previousViz1.Width != game.rightEdge || previousViz1.Height != game.bottomEdge ||
                previousViz2.Width != game.rightEdge || previousViz2.Height != game.bottomEdge)
            {
                GraphicsDevice gd = spriteBatch.spriteBatch.GraphicsDevice;
                PresentationParameters pp = gd.PresentationParameters;
                // PreserveContents keeps what was drawn into these targets between frames, which
                // the visualiser relies on for carrying previous frames forward. Both new targets
                // are cleared to transparent, and the device is left bound to previousViz2
                // afterwards.
                previousViz1 = new RenderTarget2D
                (
                    spriteBatch.spriteBatch.GraphicsDevice,
                    game.rightEdge, game.bottomEdge, false,
                    SurfaceFormat.Color, DepthFormat.Depth16, 1,
                    RenderTargetUsage.PreserveContents
                );
                previousViz2 = new RenderTarget2D
                (
                    spriteBatch.spriteBatch.GraphicsDevice,
                    game.rightEdge, game.bottomEdge, false,
                    SurfaceFormat.Color, DepthFormat.Depth16, 1,
                    RenderTargetUsage.PreserveContents
                );

                spriteBatch.spriteBatch.GraphicsDevice.SetRenderTarget(previousViz1);
                spriteBatch.spriteBatch.GraphicsDevice.Clear(Color.TransparentBlack);
                spriteBatch.spriteBatch.GraphicsDevice.SetRenderTarget(previousViz2);
                spriteBatch.spriteBatch.GraphicsDevice.Clear(Color.TransparentBlack);
            }

            if (Mode == SequencerMode.PlayBack)
            {
                // First throws if no channel is flagged IsMaster, so a song is expected to always
                // have a master channel.
                var masterLeftPeak = game.MasterSong.Channels.First(x => x.IsMaster).LeftPeak;
                // The peak is tripled and capped at 1 to drive the colour. For example a peak of
                // 0.2 becomes 0.6, giving Color(0, 0.4, 0.6); any peak of about 0.34 or more
                // becomes pure blue.
                masterLeftPeak *= 3;

                if (masterLeftPeak > 1) masterLeftPeak = 1;

                Color color = new Color(0, 1 - (float)masterLeftPeak, (float)masterLeftPeak);
                // Audio samples for the time just elapsed are pushed into the spectrum engine on
                // every playback frame, even when the waveform view is selected, so the spectrum
                // data stays current.
                var buffer = game.AudioCore.BufferQueue.GetBufferFloats(game.AudioCore.PlaybackStartedTimeNoOffset,gameTime.ElapsedGameTime);
                spectrumProvider.Add(buffer);
                
                if (fftVis)
                {
                    // GetLine may return null; in that case the previous playbackLines are kept
                    // and drawn again.
                    var specLine = spectrumProvider.GetLine(color);
                    
                    if (specLine != null)
                    {
                        playbackLines = specLine;
                    }
                }
                else
                {
                    playbackLines = game.AudioCore.BufferQueue.GetWaveForm(game.AudioCore.PlaybackStartedTimeNoOffset, gameTime.ElapsedGameTime, color);
                }

                // Pre-draws the visualiser from the current lines and the capped peak value.
                PreDrawVis(game, playbackLines, (float)masterLeftPeak);
            }
            
            // Exactly one attempt is made, on the 100th Update. Any exception from loading is
            // swallowed, leaving the screen in its current state.
            if (loaded == 100)
            {
                // only try to load song after the first frames, if by chance it crashes
                // we can get to the settings menu and change it.
                if (selbevex.Game1.GameShortCut.Settings.RememberSong)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(selbevex.Game1.GameShortCut.Settings.RememberFileName))
                        {
                            selbevex.SongData.LoadSong(selbevex.Game1.GameShortCut.Settings.RememberFileName, selbevex.Game1.GameShortCut);
                            selbevex.Game1.GameShortCut.MasterSong.DoSongEnd();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Mode changes requested during input take effect here, so the input handler that runs
            // after this uses the new mode.
            Mode = RequestedMode;

            if (Mode == SequencerMode.PlayBack)
            {
                // With looping off, the audio output state is polled; once it is no longer
                // playing, the song is stopped and the screen returns to the loop editor.
                if (!game.Settings.LoopSong)
                {
                    if (game.AudioCore.dse.State != SoundState.Playing)
                    {
                        game.StopSong();
                        Mode = SequencerMode.LoopEditor;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Recomputes layout from the current zoom and window size, clamps scroll offsets and
        /// cursor, nudges vertical scroll toward the cursor, then draws everything in one sprite
        /// batch.
        /// </summary>
        public bool Draw(GameTime gameTime, selbevex.Game1 game)
        {
            float chanHeight = channelHeight * VerticalZoom;
            int channelSpacing = 4;
            var trueCursX = CursX - XScrollOffset;
            var trueCursY = CursY - YScrollOffset;
            float sliceSize = sliceWidth * HorizontalZoom;
            float channelHeaderSize = channelHeaderWidth * VerticalZoom;
            float channelRectangleSizeMainArea = channelHeaderSize;
            // Columns that fit to the right of the channel header. For example with width 1920 and
            // both zooms at 1.5, the header is 238.5 and a slice is 192, so floor(1681.5 / 192) =
            // 8 columns.
            numberOfVisibleColumns = (int)Math.Floor((game.rightEdge - channelRectangleSizeMainArea) / sliceSize);
            // Channels that fit below the top band; the 4-pixel spacing is not counted here. With
            // height 1080 and chanHeight 96, floor(1040 / 96) = 10.
            NumberOfVisibleChannels = (int)Math.Floor((game.bottomEdge - headerSize) / chanHeight);

            #region sanity limits
            if (NumberOfVisibleChannels >= game.MasterSong.Channels.Count)
            {
                YScrollOffset = 0;
            }

            if (game.MasterSong.Channels.Count > NumberOfVisibleChannels)
            {
                // Division binds before subtraction, so the offset is capped at the channel count
                // minus half the visible rows. For example 20 channels with 10 visible caps it at
                // 15.
                if (YScrollOffset > game.MasterSong.Channels.Count - NumberOfVisibleChannels / 2)
                {
                    YScrollOffset = (game.MasterSong.Channels.Count) - NumberOfVisibleChannels / 2;
                }
            }
            

            if (XScrollOffset < 0) XScrollOffset = 0;
            if (YScrollOffset < 0) YScrollOffset = 0;
            if (CursX < 0) CursX = 0;
            if (CursY < 0) CursY = 0;
            // This can leave CursY at -1 when the song has no channels.
            if (CursY > game.MasterSong.Channels.Count - 1)
            {
                CursY = game.MasterSong.Channels.Count - 1;
            }

            // Keeps the cursor inside the middle third of the visible rows, moving at most one row
            // per frame. With 10 visible and offset 0, scrolling down starts once CursY exceeds 7,
            // and scrolling up once CursY drops below offset + 3.
            if (CursY > YScrollOffset + NumberOfVisibleChannels - (NumberOfVisibleChannels / 3))
            {
                YScrollOffset++;
            }
            if (CursY < YScrollOffset + NumberOfVisibleChannels / 3)
            {
                YScrollOffset--;
            }
            #endregion
            spriteBatch.Begin("Draw");
            DrawSequencer(true, game, gameTime);
            spriteBatch.End("Draw");

            return false;
        }

        /// <summary>
        /// Ends and restarts the sprite batch so state changes apply to what is drawn next. When
        /// asked, it first rebinds the back buffer by setting the render target to null.
        /// </summary>
        private void RestartBatch(bool setRenderTarget = false)
        {
            spriteBatch.End("RestartBatch");
            if (setRenderTarget) spriteBatch.spriteBatch.GraphicsDevice.SetRenderTarget(null);
            spriteBatch.Begin("RestartBatch");

        }

        /// <summary>
        /// Restarts the batch in Immediate sort mode with alpha blending, so each draw is sent to
        /// the device right away in call order.
        /// </summary>
        private void RestartBatchDestructive()
        {
            spriteBatch.End("RestartBatchDestructive");
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend,null, "RestartBatchDestructive");
        }

        /// <summary>
        /// Handles input shared by every mode, then dispatches to the handler for the current Mode.
        /// Mouse position is set to (-1, -1) when the mouse is inactive, which keeps every hover
        /// test below from matching.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, selbevex.Game1 game, StateAwareInputState inputState)
        {
           
            MouseMode = inputState.MouseActive;
            if (MouseMode)
            {
                mousePos = inputState.CurrentState.MouseState.Position.ToVector2();
            }
            else
            {
                mousePos = new Vector2(-1, -1);
            }

            // Left shoulder or Tab opens the speed menu in every mode, including playback.
            if (inputState.IsComboButtonJustPressed(new ComboInput{GamePadButton = Buttons.LeftShoulder, Key = Keys.Tab}))
            {
                OpenSpeedMenu(game);
            }    

            if (Mode != SequencerMode.PlayBack)
            {
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Back, Key = Keys.Escape }))
                {
                    MainMenu.Open(game, inputState, spriteBatch, this);
                }

                // F2 and F3 copy the current selection into the automation selection, with the end
                // column shifted one past SelectEnd.X. The mode only changes on the next Update.
                if (inputState.IsKeyboardKeyJustPressed(Keys.F2))
                {
                    RequestedMode = SequencerMode.TriggerFxEditor;
                    xAutomationSelectStart = new AutomationPackedPosition((int)SelectStart.X, (int)SelectStart.Y, 0);
                    xAutomationSelectEnd = new AutomationPackedPosition((int)SelectEnd.X + 1, (int)SelectEnd.Y,0);
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.F1))
                {
                    RequestedMode = SequencerMode.LoopEditor;
                }
                
                if (inputState.IsKeyboardKeyJustPressed(Keys.F3))
                {
                    RequestedMode = SequencerMode.AutomationEditor;
                    xAutomationSelectStart = new AutomationPackedPosition((int)SelectStart.X, (int)SelectStart.Y, 0);
                    xAutomationSelectEnd = new AutomationPackedPosition((int)SelectEnd.X + 1, (int)SelectEnd.Y, 0);
                }

                // A slider stays hovered while its mouse-drag edit is active, even if the pointer
                // leaves its rectangle. It cannot become hovered by position while an area drag is
                // active.
                hoveringLeftAutomation = (!dragAreaMode &&
                    MouseMode &&
                    leftAutomationSliderRect.Contains(inputState.CurrentState.MouseState.Position)) || editAmpWithMouseModeLeft;

                hoveringRightAutomation = (!dragAreaMode &&
                     MouseMode &&
                     rightAutomationSliderRect.Contains(inputState.CurrentState.MouseState.Position)) || editAmpWithMouseModeRight;
            }
            else
            {
                // During playback, Escape or Back toggles the visualiser view instead of opening
                // the main menu.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Back, Key = Keys.Escape }))
                {
                    visModeInPlayback = !visModeInPlayback;
                }
            }

            var channelHeaderSize = channelHeaderWidth * VerticalZoom;

            // Only the header column below the top band is handled here. Row under the pointer:
            // floor((mouseY - 40) / (chanHeight + 4)) + YScrollOffset; for example y = 250 with
            // chanHeight 96 gives floor(210 / 100) = 2 plus the offset.
            if (mousePos.X < channelHeaderSize && mousePos.Y > headerSize)
            {
                float chanHeight = channelHeight * VerticalZoom;
                int channelSpacing = 4;
                float sliceSize = sliceWidth * HorizontalZoom;

                var mouseChannelVerticalPos = (mousePos - new Vector2(0, headerSize));

                int chanNumber = (int)Math.Floor(mouseChannelVerticalPos.Y / (chanHeight + channelSpacing)) + YScrollOffset;

                if (chanNumber < game.MasterSong.Channels.Count)
                {
                    // The cursor follows the pointer only while the left button is up, so a held
                    // volume drag keeps acting on the row where it started.
                    if(!inputState.IsMouseButtonDown(MouseButtons.LeftMouse)) CursY = chanNumber;
                    mouseOverHeaders = true;
                    // The header rectangles are built for CursY, which equals chanNumber except
                    // while the button is held.
                    var headerRects = GetChannelHeaderRectangles(CursY);

                    hoveringMute = headerRects.MuteRectangle.Contains(mousePos);
                    hoveringSolo = headerRects.SoloRectangle.Contains(mousePos);
                    hoveringBlue = headerRects.BlueRectangle.Contains(mousePos);
                    hoveringRed = headerRects.RedRectangle.Contains(mousePos);
                    hoveringUp = headerRects.Up.Contains(mousePos);
                    hoveringDown = headerRects.Down.Contains(mousePos);
                    hoveringVolume = headerRects.VolumeRectangle.Contains(mousePos);
                    hoveringClose = headerRects.CloseRectangle.Contains(mousePos);

                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                    {
                        // Clicks use chanNumber, the row under the pointer. Mute and solo toggles
                        // are ignored for the master channel.
                        selbevex.SongData.Channel channel = game.MasterSong.Channels[chanNumber];
                        if (hoveringMute && !channel.IsMaster) channel.IsMuted = !channel.IsMuted;
                        if (hoveringSolo && !channel.IsMaster) channel.IsSolo = !channel.IsSolo;
                        if (hoveringBlue)
                        {
                            OpenSetFilterMenu(game, CursY, false, inputState);
                        }
                        if (hoveringRed)
                        {
                            OpenSetFilterMenu(game, CursY, true, inputState);
                        }

                        if (hoveringUp && CursY > 0)
                        {
                            MoveChannelUp(game);
                        }

                        if (hoveringDown && CursY < game.MasterSong.Channels.Count)
                        {
                            MoveChannelDown(game);
                        }

                        if (hoveringClose)
                        {
                            RemoveChannel(game);
                        }
                    }

                    if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
                    {
                        if (hoveringVolume)
                        {
                            // Volume is read from the pointer's height inside the bar, top = 1 and
                            // bottom = 0. For example 25 pixels down a 100-pixel bar sets Mixer to
                            // 0.75. This indexes OrderedChannels, not Channels.
                            var y = (int)(mousePos.Y - headerRects.VolumeRectangle.Y);
                            var percent = (float)y / (float)headerRects.VolumeRectangle.Height;

                            game.MasterSong.OrderedChannels[CursY].Mixer = 1 - percent;


                        }
                    }

                    showAddChannel = false;
                }
                else
                {
                    // The pointer is below the last channel, so the add-channel button is shown
                    // and hit-tested.
                    showAddChannel = true;
                    mouseOverHeaders = true;

                    // Places the button one row after the last visible channel, sized as a square
                    // of chanHeight and centred horizontally in the header column.
                    var pos = headerSize + chanHeight * (game.MasterSong.Channels.Count - YScrollOffset) + channelSpacing * (game.MasterSong.Channels.Count - YScrollOffset);
                    var rect = new Rectangle((int)((channelHeaderSize / 2) - (chanHeight / 2)), (int)pos, (int)chanHeight, (int)chanHeight);
                    addChanelFloatOver = rect.Contains(mousePos);
                    if (addChanelFloatOver)
                    {
                        if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                        {
                            OpenAddChannelMenu(game, inputState);
                        }
                    }
                }
            }
            else
            {
                mouseOverHeaders = false;
            }

            if (inputState.MouseActive)
            {
                // Any mouse position within 30 pixels of the bottom edge opens the speed menu in
                // mouse-triggered form. This is checked on every input update.
                if (inputState.CurrentState.MouseState.Position.Y > (game.bottomEdge - 30))
                {
                    OpenSpeedMenu(game, true);
                }
            }

            HandleScroll(inputState, game);
            HandleMouseWheel(inputState);

            // Dispatches on Mode as set in the last Update, not on a RequestedMode changed earlier
            // in this call.
            switch (Mode)
            {
                case SequencerMode.PlayBack:
                    return UpdateInputPlayback(gameTime, game, inputState);
                case SequencerMode.LoopEditor:
                    return UpdateInputLoopEditor(gameTime, game, inputState);
                case SequencerMode.TriggerFxEditor:
                    return UpdateInputTriggerFx(gameTime, game, inputState);
                case SequencerMode.AutomationEditor:
                    return UpdateInputAutomation(gameTime, game, inputState);
                default: return false;
            }
        }
        private void HandleScroll(StateAwareInputState inputState, selbevex.Game1 game)
        {
        }

        private void OpenSpeedMenu(selbevex.Game1 game, bool mouseTriggered = false)
        {
            ScreenManager.AddScreen(new SpeedMenuScreen(spriteBatch, assets, this, mouseTriggered));
        }

        /// <summary>
        /// Space or Start stops playback and requests the loop editor. During playback only
        /// vertical cursor movement and the mixer are active.
        /// </summary>
        private bool UpdateInputPlayback(GameTime gameTime, selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonJustPressed(new ComboInput{GamePadButton = Buttons.Start, Key = Keys.Space}))
            {
                game.playMode = false;
                game.StopSong();
                RequestedMode = SequencerMode.LoopEditor;
            }
            UpdateInputYCursorPos(game, inputState);
            UpdateMixerInput(game, inputState);
            return false;
        }
        /// <summary>
        /// Moves the cursor one channel per up or down press. Only negatives are clamped here, by
        /// the property setter; the upper bound is applied in Draw.
        /// </summary>
        public void UpdateInputYCursorPos(selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (inputState.CursorUp)
            {
                CursY--;
            }

            if (inputState.CursorDown)
            {
                CursY++;
            }
        }

        /// <summary>
        /// Moves the column cursor and scrolls horizontally so it stays on screen. This relies on
        /// numberOfVisibleColumns from the most recent Draw. For example with 8 visible columns and
        /// offset 0, moving right onto column 8 raises the offset to 1.
        /// </summary>
        public void UpdateInputCursorPos(selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (inputState.CursorRight)
            {
                CursX++;
                if (CursX - XScrollOffset >= numberOfVisibleColumns)
                {
                    XScrollOffset++;
                }
            }

            if (inputState.CursorLeft)
            {
                CursX--;
                if (CursX - XScrollOffset < 0)
                {
                    XScrollOffset--;
                }
            }

            if (CursX < 0)
            {
                CursX = 0;
            }

            if (CursY < 0)
            {
                CursY = 0;
            }

            // The upper bound here is the channel count itself, one past the last index, unlike
            // the Count - 1 limit used in Draw.
            if (CursY > game.MasterSong.Channels.Count)
            {
                CursY = game.MasterSong.Channels.Count;
            }

            // The scroll shortcuts move the offset and the cursor together, so the cursor keeps
            // the same on-screen position while the view shifts.
            if (inputState.ScrollLeft)
            {
                XScrollOffset--;
                CursX--;
            }
            if (inputState.ScrollRight)
            {
                XScrollOffset++;
                CursX++;
            }

            if (inputState.ScrollDown)
            {
                YScrollOffset++;
                CursY++;
            }
            if (inputState.ScrollUp)
            {
                YScrollOffset--;
                CursY--;
            }

            if (XScrollOffset < 0) XScrollOffset = 0;
            if (YScrollOffset < 0) YScrollOffset = 0;

            UpdateInputYCursorPos(game, inputState);
        }

        /// <summary>
        /// Moves the cursor in quarter-column steps. Going right past quarter 3 advances to quarter
        /// 0 of the next column. Going left from quarter 0 moves to quarter 3 of the previous
        /// column, or stays at 0 when already in column 0.
        /// </summary>
        public void UpdateInputQuarterCursorPos(selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (inputState.CursorRight)
            {
                cursXSubPos++;

                if (cursXSubPos > 3)
                {
                    CursX++;
                    cursXSubPos = 0;
                }
            }

            if (inputState.CursorLeft)
            {
                cursXSubPos--;
                if (cursXSubPos < 0)
                {
                    if (CursX > 0)
                    {
                        CursX--;
                        cursXSubPos = 3;
                    }
                    else
                    {
                        cursXSubPos = 0;
                    }
                }
            }

            if (CursX < 0)
            {
                CursX = 0;
            }

            if (CursY < 0)
            {
                CursY = 0;
            }

            if (CursY > game.MasterSong.Channels.Count - 1)
            {
                CursY = game.MasterSong.Channels.Count - 1;
            }
        }

        /// <summary>
        /// The mixer is active only while right shoulder or M is held; InMixerMode mirrors that.
        /// All edits apply to OrderedChannels[CursY], and the index is range-checked first.
        /// </summary>
        public void UpdateMixerInput(selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.RightShoulder, Key = Keys.M }))
            {
                InMixerMode = true;
                if (CursY > -1 && CursY < game.MasterSong.OrderedChannels.Count)
                {
                    // Right-stick vertical deflection beyond a 0.1 dead zone changes the level by
                    // the cube of the deflection times 0.025 per call. For example 0.5 gives
                    // 0.003125 and full deflection gives 0.025. The result is clamped to 0–1.
                    if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
                    {
                        game.MasterSong.OrderedChannels[CursY].Mixer += (inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) * (inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) * (inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) * 0.025f;

                        if (game.MasterSong.OrderedChannels[CursY].Mixer > 1)
                        {
                            game.MasterSong.OrderedChannels[CursY].Mixer = 1;
                        }

                        if (game.MasterSong.OrderedChannels[CursY].Mixer < 0)
                        {
                            game.MasterSong.OrderedChannels[CursY].Mixer = 0;
                        }
                    }

                    // Mute, solo and filter shortcuts are skipped for the master channel; level
                    // changes still apply to it.
                    if (!(game.MasterSong.OrderedChannels[CursY].IsMaster))
                    {
                        // M toggles mute only when it is pressed again while already held, because
                        // M is also the key that keeps mixer mode on.
                        if (inputState.IsComboButtonJustPressed(new ComboInput{GamePadButton = Buttons.A, Key = Keys.M}))
                        {
                            game.MasterSong.OrderedChannels[CursY].IsMuted = !game.MasterSong.OrderedChannels[CursY].IsMuted;
                        }

                        if (inputState.IsComboButtonJustPressed(new ComboInput{GamePadButton = Buttons.Y, Key = Keys.S}))
                        {
                            game.MasterSong.OrderedChannels[CursY].IsSolo = !game.MasterSong.OrderedChannels[CursY].IsSolo;
                        }

                        if (inputState.IsComboButtonJustPressed(new ComboInput{GamePadButton = Buttons.X, Key = Keys.B}))
                        {
                            OpenSetFilterMenu(game, CursY, false, inputState);
                        }

                        if (inputState.IsComboButtonJustPressed(new ComboInput{GamePadButton = Buttons.B, Key = Keys.R}))
                        {
                            OpenSetFilterMenu(game, CursY, true, inputState);
                        }
                    }

                    // Clicking the right stick passes the current level to NextStep with a step
                    // size of 0.125 and stores the result.
                    if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.RightStick }))
                    {
                        float val = game.MasterSong.OrderedChannels[CursY].Mixer;

                        val = NextStep(val, 0.125f);

                        game.MasterSong.OrderedChannels[CursY].Mixer = val;
                    }
                }
            }
            else
            {
                InMixerMode = false;
            }
        }
    }
}
