/*
 * Handles one frame of input for the sequencer's loop-editor grid, plus helpers for channel header
 * hit boxes, mouse-wheel zoom and scroll, login, new songs and loop insertion.
 * UpdateInputLoopEditor runs clipboard shortcuts, starts playback, maps the mouse to a grid cell,
 * passes input to the mixer, and then, outside mixer mode, handles middle-button drag scrolling,
 * menus and the A/Shift/left-mouse gesture. A quick double press of that gesture opens the
 * insert-loop screen, and a long hold grows a rectangular selection. The methods share the partial
 * class's cursor, scroll offsets, zoom factors and selection fields. An insertion flows from
 * OpenInsertLoopScreen to the InsertAction callback and then to SetSlice, which writes blocks into
 * game.MasterSong.
 */
using System;
using System.Linq;
using Discord;
using selbevex.Sound;
using dorvezo.Sound;
using Microsoft.Xna.Framework;
using BriroLin;

namespace dorvezo.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Every path returns false. Ctrl+X, Ctrl+C and Ctrl+V each return as soon as they are
        /// handled, so on that frame nothing else runs, including the cursor and mouse updates.
        /// </summary>
        public bool UpdateInputLoopEditor(GameTime gameTime, selbevex.Game1 game, StateAwareInputState inputState)
        {
            if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl))
            {
                if (inputState.IsKeyboardKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.X))
                {
                    Cut(game);
                    return false;
                }
                if (inputState.IsKeyboardKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.C))
                {
                    Copy(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.V))
                {
                    Paste(game);
                    return false;
                }
            }

            // DoSongEnd is called before the empty-song and no-channel checks, so it also runs
            // when one of those alerts is shown instead of playback starting.
            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.Start, Key = Microsoft.Xna.Framework.Input.Keys.Space }))
            {
                game.MasterSong.DoSongEnd();
                if (game.MasterSong.SongLength == 0)
                {
                    game.EZSetAlert("Cannot play", "Song is empty", selbevex.AlertTypes.exclamation);
                }
                else
                {
                        if (game.MasterSong.Channels.Count == 0)
                        {
                            game.EZSetAlert("Cannot play", "There are no channels", selbevex.AlertTypes.exclamation);
                        }
                        else
                        {
                            // Playback starts from the cursor's column, and the screen asks to
                            // switch to playback mode.
                            game.PlaySong(this.CursX);
                            this.RequestedMode = SequencerMode.PlayBack;
                        }
                }
            }

            // The keyboard or gamepad cursor update runs before the mouse mapping, so a held mouse
            // button over the grid overrides it on the same frame.
            UpdateInputCursorPos(game, inputState);
            // The grid starts to the right of the channel header, whose width scales with
            // VerticalZoom, and below headerSize. A mouse outside that area sets MouseCursX to -1,
            // meaning no cell is hovered.
            var leftCorner = (channelHeaderWidth * VerticalZoom);
            if (mousePos.X > leftCorner && mousePos.Y > headerSize) {
                var adjMousePos = mousePos - new Vector2(leftCorner, headerSize);
                var adjChannelHeight = (channelHeight * VerticalZoom);
                var verticalChannelSpacing = 4;
                var adjSliceWidth = (sliceWidth * HorizontalZoom);
                // Each channel row takes its scaled height plus 4 pixels of spacing. For example,
                // with a scaled slice width of 20, a mouse 65 pixels into the grid and
                // XScrollOffset 3, the column is floor(3.25) + 3 = 6.
                MouseCursX = (int)Math.Floor(adjMousePos.X / adjSliceWidth) + XScrollOffset;
                MouseCursY = (int)Math.Floor(adjMousePos.Y / (adjChannelHeight + verticalChannelSpacing)) + YScrollOffset;
                // The hovered row is clamped to the last channel. With no channels it becomes -1.
                if (game.MasterSong.Channels.Count - 1 < MouseCursY) MouseCursY = game.MasterSong.Channels.Count - 1;
                if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || inputState.IsMouseButtonDown(MouseButtons.RightMouse))
                {
                    // While either mouse button is held, the cursor follows the hovered cell on
                    // every frame, so dragging moves the cursor.
                    CursY = MouseCursY; 
                    CursX = MouseCursX;
                    if (game.MasterSong.Channels.Count - 1 < CursY) CursY = game.MasterSong.Channels.Count - 1;
                }
            }
            else
            {
                MouseCursX = -1;
            }

            drawMouseCursor = inputState.MouseActive;
            UpdateMixerInput(game, inputState);

            if (!InMixerMode)
            {
                // A middle-button press records the anchor point that later drag distances are
                // measured from.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { MouseButton = MouseButtons.MiddleMouse })) { 
                    mouseScrollModeInitialPoint = inputState.CurrentState.MouseState.Position;
                    mouseScrollInitialOffset = new Vector2(XScrollOffset, YScrollOffset);
                }
                if (inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.MiddleMouse }))
                {
                    var mouseDiff = (inputState.CurrentState.MouseState.Position - mouseScrollModeInitialPoint).ToVector2();
                    var adjChannelHeight = (channelHeight * VerticalZoom);
                    var adjSliceWidth = (sliceWidth * HorizontalZoom);
                    if (Math.Abs(mouseDiff.X) > 0) {
                        // The field holds the negated horizontal drag distance in pixels. Example:
                        // with a scaled slice width of 20, dragging 25 pixels left gives 25, which
                        // is more than 20. That scrolls one column right, moves the cursor with
                        // it, re-anchors at the current mouse position and leaves 5 in the field.
                        scrollOffsetForMiddleButton = (int)(-mouseDiff.X);
                        if (scrollOffsetForMiddleButton > adjSliceWidth)
                        {
                            mouseScrollModeInitialPoint = inputState.CurrentState.MouseState.Position;
                            XScrollOffset++;
                            CursX++;
                            scrollOffsetForMiddleButton -= (int)adjSliceWidth;
                        }
                        // This is the mirror case. A drag of more than one slice width to the
                        // right scrolls one column left.
                        if (scrollOffsetForMiddleButton < -adjSliceWidth)
                        {
                            mouseScrollModeInitialPoint = inputState.CurrentState.MouseState.Position;
                            XScrollOffset--;
                            CursX--;
                            scrollOffsetForMiddleButton += (int)adjSliceWidth;
                        }
                    }
                }
                else
                {
                    // After the middle button is released, the pixel offset eases toward zero by
                    // 5% per frame. For example, 10 becomes 9.5.
                    scrollOffsetForMiddleButton = MathHelper.Lerp(scrollOffsetForMiddleButton, 0, 0.05f);
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput() { MouseButton = MouseButtons.RightMouse })) 
                {
                    OpenLoopEditorMultiMenu(game, inputState);
                }


                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.Y, Key = Microsoft.Xna.Framework.Input.Keys.I })) 
                {
                    OpenLoopEditorMenu(game, inputState);
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.X, Key = Microsoft.Xna.Framework.Input.Keys.C }))
                {
                    OpenCopyMenu(game, inputState);
                }
                
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.B, Key = Microsoft.Xna.Framework.Input.Keys.V }))
                {
                    OpenPasteMenu(game, inputState);
                }

                // A second press within 200 ms of the previous one counts as a double press. The
                // insert screen opens only when the cursor row is valid and is not the master
                // channel. Resetting the timestamp to MinValue stops a third quick press from
                // counting as another double press. The existing block's pack, loop and slice are
                // passed as defaults, or nulls if the cell is empty.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.A, Key = Microsoft.Xna.Framework.Input.Keys.LeftShift, MouseButton = MouseButtons.LeftMouse })) 
                {
                    if ((DateTime.Now - aButtonLastPressed).TotalMilliseconds < 200)
                    {
                        if (CursY >= 0 && !game.MasterSong.OrderedChannels[CursY].IsMaster)
                        {
                            
                            aButtonLastPressed = DateTime.MinValue;
                            selbevex.SongData.BlockData block = game.MasterSong.SafeGetBlock(CursX, CursY);
                            OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, block?.Pack, block?.Loop, block?.Slice, game);
                        }
                    }
                    else 
                    { 
                        // A single press starts a new gesture. It restarts the hold counter and
                        // anchors the selection at the cursor cell.
                        aButtonLastPressed = DateTime.Now;
                        aButtonHeldCount = 0;

                        InitialSelectStart = new Vector2(CursX, CursY);
                        InitialSelectEnd = new Vector2(CursX, CursY);
                    }
                }
                if (inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.A, Key = Microsoft.Xna.Framework.Input.Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {
                    // The hold is counted in update frames, not time. On the 30th frame, the
                    // anchor is copied into the in-progress selection.
                    aButtonHeldCount++;
                    if (aButtonHeldCount == 30) {
                        InProgressSelectStart = InitialSelectStart;
                        InProgressSelectEnd = InitialSelectEnd;
                    }
                }

                // After 30 frames, the selection is rebuilt on each frame from the fixed anchor,
                // normalised to min and max corners, then widened to include the cursor. Example:
                // anchor (5,2) and cursor (3,4) give start (3,2) and end (5,4). Moving the cursor
                // back toward the anchor shrinks the selection again.
                if (inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.A, Key = Microsoft.Xna.Framework.Input.Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }) && aButtonHeldCount > 30)
                {
                    SelectStart = InProgressSelectStart;
                    SelectEnd = InProgressSelectEnd;
                    var startX = Math.Min(InProgressSelectStart.X, InProgressSelectEnd.X);
                    var EndX = Math.Max(InProgressSelectStart.X, InProgressSelectEnd.X);
                    var startY = Math.Min(InProgressSelectStart.Y, InProgressSelectEnd.Y);
                    var EndY = Math.Max(InProgressSelectStart.Y, InProgressSelectEnd.Y);

                    SelectStart = new Vector2(startX, startY);
                    SelectEnd = new Vector2(EndX, EndY);
                    if (CursX < SelectStart.X) SelectStart = new Vector2(CursX, SelectStart.Y);
                    if (CursY < SelectStart.Y) SelectStart = new Vector2(SelectStart.X, CursY);
                    if (CursX > SelectEnd.X) SelectEnd = new Vector2(CursX, SelectEnd.Y);
                    if (CursY > SelectEnd.Y) SelectEnd = new Vector2(SelectEnd.X, CursY);
                }
                

            }

            return false;
        }

       
        /// <summary>
        /// Builds the hit boxes for one channel's header controls. The row's top uses the same
        /// pitch as the grid rows: scaled channel height plus 4 pixels, counted from YScrollOffset.
        /// Offsets and sizes are base units scaled by VerticalZoom: the Up and Down buttons sit at
        /// 2.5 and 22.5, and the mute and solo row sits at 42.5.
        /// </summary>
        public ChannelHeaderRectangles GetChannelHeaderRectangles(int chanNumber)
        {
            float padding = 2.5F * VerticalZoom;
            float height = 18;
            float width = 18;
            float wideWidth = 50;
            float wideerWidth = 82;
            float closeWidth = 12;
            var retn = new ChannelHeaderRectangles();

            float adjChannelHeight = (channelHeight * VerticalZoom);
            var verticalChannelSpacing = 4;
            var adjSliceWidth = (sliceWidth * HorizontalZoom);
            var channelPos = new Vector2(0,
                ((chanNumber - YScrollOffset) * (adjChannelHeight + verticalChannelSpacing)) + headerSize);

            var adjChannelHeaderWidth = channelHeaderWidth * VerticalZoom;
            // The same as 18 * width / 159, so the volume strip keeps an 18/159 share of the
            // header width at its right edge. A width of 159 gives 18, and 318 gives 36.
            float volumeWidth = (18 / (159 / adjChannelHeaderWidth));
            retn.VolumeRectangle = new Rectangle((int)(channelPos.X + (adjChannelHeaderWidth - volumeWidth)), (int)channelPos.Y, (int)volumeWidth, (int)adjChannelHeight);
            // Padding moves each box down, and the same amount is taken off its height, so the
            // bottom edge stays fixed.
            retn.Up = new Rectangle((int)(channelPos.X + 102.5F * VerticalZoom), (int)(channelPos.Y + 2.5F * VerticalZoom + padding), (int)(width * VerticalZoom), (int)(height * verticalZoom - padding));
            retn.Down = new Rectangle((int)(channelPos.X + 102.5F * VerticalZoom), (int)(channelPos.Y + 22.5F * VerticalZoom + padding), (int)(width * VerticalZoom), (int)(height * verticalZoom - padding));
            retn.MuteRectangle = new Rectangle((int)(channelPos.X + 17 * VerticalZoom), (int)(channelPos.Y + 42.5F * VerticalZoom + padding), (int)(wideWidth * VerticalZoom), (int)(height * verticalZoom - padding));
            retn.SoloRectangle = new Rectangle((int)(channelPos.X + 70 * VerticalZoom), (int)(channelPos.Y + 42.5F * VerticalZoom + padding), (int)(wideWidth * VerticalZoom), (int)(height * verticalZoom - padding));
            retn.CloseRectangle = new Rectangle((int)(channelPos.X + 2 * VerticalZoom), (int)(channelPos.Y + 2.5F * VerticalZoom + padding), (int)(closeWidth * VerticalZoom), (int)(height * verticalZoom - padding));
            retn.BlueRectangle = new Rectangle((int)(channelPos.X + 17 * VerticalZoom), (int)(channelPos.Y + 2.5F * VerticalZoom + padding), (int)(wideerWidth * VerticalZoom), (int)(height * verticalZoom - padding));
            retn.RedRectangle = new Rectangle((int)(channelPos.X + 17 * VerticalZoom), (int)(channelPos.Y + 22.5F * VerticalZoom + padding), (int)(wideerWidth * VerticalZoom), (int)(height * verticalZoom - padding));
            return retn;
        }
        

        /// <summary>
        /// Each wheel notch acts only for an exact modifier combination: Ctrl alone zooms rows, Alt
        /// alone zooms columns, no modifier scrolls rows, and Shift alone scrolls columns. Any
        /// other combination does nothing. Zoom steps multiply by 10%, so one step up then one down
        /// does not return to the start: 1.0 becomes 1.1, then 0.99.
        /// </summary>
        public void HandleMouseWheel(StateAwareInputState inputState)
        {
            if (inputState.MouseActive)
            {
                if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
                {
                    if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        VerticalZoom += VerticalZoom * 0.1F;
                    }

                    if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        HorizontalZoom += HorizontalZoom * 0.1F;
                    }

                    if (inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        // The cursor moves together with the scroll offset, so it stays on the
                        // same screen row. Neither value is bounded here.
                        YScrollOffset--;
                        CursY--;
                    }
                    if (inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        XScrollOffset++;
                        CursX++;
                    }
                }

                if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
                {
                    if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        VerticalZoom -= VerticalZoom * 0.1F;
                    }
                    if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        HorizontalZoom -= HorizontalZoom * 0.1F;
                    }
                    if (inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        YScrollOffset++;
                        CursY++;
                    }
                    if (inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Microsoft.Xna.Framework.Input.Keys.LeftControl) && inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift))
                    {
                        // Scrolling down with Shift moves the view and the cursor one column left,
                        // the reverse of scrolling up.
                        XScrollOffset--;
                        CursX--;
                    }
                }
            }
        }

        private void LogInToValleVio(selbevex.Game1 game)
        {
            // LoggedIn runs only when Login invokes the callback.
            game.ValleVio.Login(() =>
            {
                LoggedIn(game);
            });
        }
        public void LoggedIn(selbevex.Game1 game)
        {
            selbevex.Messaging.NewMessage(
                "Logged in to selbevex central",
                "Welcome, " + game.ValleVio.UserName + "! Good to have you.",
                selbevex.AlertTypes.saxamaboom,
                0);

            // The access token is copied into the settings and saved immediately, so it outlasts
            // this session.
            game.Settings.ECAccessToken = game.ValleVio.AccessToken;
            game.DoSaveSettings();
        }

        public void NewSong(selbevex.Game1 game)
        {
            // Replaces the whole song object, so any earlier reference to the old MasterSong no
            // longer reflects the current song.
            game.MasterSong = new selbevex.SongData(true);
        }

        /// <summary>
        /// The callback reads CursX and CursY when it runs, so the loop lands wherever the cursor
        /// is at that moment, not where it was when the screen opened.
        /// </summary>
        private void OpenInsertLoopScreen(string channelType, Guid? pack, Guid? loop, int? slice, selbevex.Game1 game) {
            var insertLoopScreen = new InsertLoopScreen(
                spriteBatch, 
                assets, 
                channelType, 
                pack,
                loop, 
                slice,
                (InsertLoopScreen.InsertModel result) => InsertAction(result, game)
            );
            ScreenManager.AddScreen(insertLoopScreen);
        }
        private void InsertAction(InsertLoopScreen.InsertModel insertModel, selbevex.Game1 game) 
        {
            // A slice value of 0 means the whole loop: four consecutive columns starting at the
            // cursor get slices 0 to 3. Any other value is 1-based and is stored 0-based, so Slice
            // 3 writes slice 2 at the cursor column.
            if (insertModel.Slice == 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    SetSlice(CursX + i, CursY, game.MasterSong, insertModel.Pack, insertModel.Loop, i);
                }
            }
            else
            {
                SetSlice(CursX, CursY, game.MasterSong, insertModel.Pack, insertModel.Loop, insertModel.Slice - 1);
            }
        }

        private void SetSlice(int x, int y, selbevex.SongData masterSong, Guid pack, Guid loop, int slice)
        {
            // An existing block is reused, so only its pack, loop and slice change and its other
            // fields are kept. A new block is created for an empty cell. SafeSetBlock writes the
            // block back in both cases.
            selbevex.SongData.BlockData block = masterSong.SafeGetBlock(x, y) ?? new selbevex.SongData.BlockData();
            block.Slice = slice;
            block.Loop = loop;
            block.Pack = pack;
            masterSong.SafeSetBlock(x, y, block);
        }
    }
}
