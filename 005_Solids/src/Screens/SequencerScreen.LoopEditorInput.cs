/*
 * Turns each frame's keyboard, mouse and gamepad input into edits on the sequencer's loop grid,
 * and provides helpers for channel header hit areas, mouse wheel zoom and scroll, undo reset, new
 * songs and loop insertion. UpdateInputLoopEditor handles Ctrl clipboard shortcuts first and
 * returns at once when one fires. Otherwise it runs playback, cursor, grid-hover and mixer
 * handling, and only outside mixer mode does it process the drag scroll, menu, hold-to-act and
 * selection gestures. Those gestures keep state across frames in the anchor point, the timestamp
 * fields and the held-frame counter. Loop insertion goes from OpenInsertLoopScreen through the
 * screen's callback to InsertAction, which writes blocks with SetSlice and then stores one undo
 * entry.
 */
using System;
using System.Collections.Generic;
using MoreLinq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Discord;
using Discord.Rest;
using System.Xml.Serialization;
using OggVorbisEncoder;
using System.Linq;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {

        /// <summary>
        /// Runs once per frame and returns false on every path, including the early clipboard
        /// returns.
        /// </summary>
        public bool UpdateInputLoopEditor(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {

            // Each clipboard shortcut returns straight away, so the frame that cuts, copies or
            // pastes skips playback, cursor, mixer and selection handling.
            if (inputState.IsKeyboardKeyDown(Keys.LeftControl))
            {
                if (inputState.IsKeyboardKeyJustPressed(Keys.X))
                {
                    // Holding Alt turns Ctrl+X into CutAndCollapse instead of a plain Cut.
                    if (inputState.IsKeyboardKeyDown(Keys.LeftAlt))
                    {
                        CutAndCollapse(game, false);
                    }
                    else
                    {
                        Cut(game);
                    }
                   
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.C))
                {
                    Copy(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.V))
                {
                    Paste(game);
                    return false;
                }

            }

          

            HandlePlayBack(gameTime, game, inputState);


            UpdateInputCursorPos(game, inputState);



            // Uses the same zoom-scaled header width as GetChannelHeaderRectangles, so hit testing
            // lines up with the drawn header.
            float headerWidth = channelHeaderWidth * limitedVerticalZoom;

            // The grid area is right of the channel header and below the top header band; a click
            // there marks both cursor axes as set by the mouse.
            if (mousePos.X > headerWidth && mousePos.Y > headerSize)
            {
                if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || inputState.IsMouseButtonDown(MouseButtons.RightMouse))
                {
                    yposFromAClick = true;
                    xposFromAClick = true;

                    // Keeps the cursor row inside the lanes: with 5 lanes, a CursY of 7 is clamped
                    // to 4.
                    if (channelLanes(game.MasterSong) - 1 < CursY)
                    {
                        CursY = channelLanes(game.MasterSong) - 1;
                    }
                }
  
            }
            else
            {
                // Outside the grid the mouse column is set to -1.
                MouseCursX = -1;
            }

            drawMouseCursor = inputState.MouseActive;


            UpdateMixerInput(game, inputState);



            if (!InMixerMode)
            {
                // Pressing the middle button records the anchor point and the current scroll
                // offsets that the drag is measured from.
                if (inputState.IsComboButtonJustPressed(new ComboInput { MouseButton = MouseButtons.MiddleMouse }))
                {
                    mouseScrollModeInitialPoint = inputState.CurrentState.MouseStatePosition;
                    mouseScrollInitialOffset = new Vector2(XScrollOffset, YScrollOffset);
                }
                if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.MiddleMouse }))
                {
                    Vector2 diff = inputState.CurrentState.MouseStatePosition - mouseScrollModeInitialPoint;

                    float sliceWidthDrag = sliceWidth * HorizontalZoom;


                    // Dragging left gives a positive offset because diff.X is negated, which
                    // scrolls the grid forward in time.
                    if (Math.Abs(diff.X) > 0)
                    {
                        scrollOffsetForMiddleButton = (int)(-diff.X);
                        // One column is scrolled per slice width at the current zoom, and the
                        // anchor is reset each time. With sliceWidth 32 and HorizontalZoom 1.5 the
                        // step is 48, so a 50 px drag left moves XScrollOffset and CursX on by one
                        // and leaves 2 in the offset. The next frame recomputes the offset from
                        // the new anchor.
                        if (scrollOffsetForMiddleButton > sliceWidthDrag)
                        {
                            mouseScrollModeInitialPoint = inputState.CurrentState.MouseStatePosition;


                            // The cursor moves together with the scroll, so it keeps the same
                            // on-screen column.
                            XScrollOffset++;
                            CursX++;

                            scrollOffsetForMiddleButton -= (int)sliceWidthDrag;

                        }
                        if (scrollOffsetForMiddleButton < -sliceWidthDrag)
                        {
                            mouseScrollModeInitialPoint = inputState.CurrentState.MouseStatePosition;

                            XScrollOffset--;
                            CursX--;
                            scrollOffsetForMiddleButton += (int)sliceWidthDrag;
                        }
                    }

                }
                else
                {
                    // After release, the leftover drag offset eases toward zero by 5% of its
                    // remaining value each frame.
                    scrollOffsetForMiddleButton = MathHelper.Lerp(scrollOffsetForMiddleButton, 0, 0.05f);

                }



                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Y, Key = Keys.Enter }))
                {

                    Screens.Menus.EditMenu.Open(game, this, inputState, true);



                }

                // Right-clicking the channel header column opens the mixer; right-clicking
                // anywhere else opens the edit menu.
                if (inputState.IsMouseButtonJustPressed(MouseButtons.RightMouse))
                {

                    if (inputState.CurrentState.MouseStatePosition.X < headerWidth)
                    {
                        ShowMixer(game, inputState);
                    }
                    else
                    {
                        Screens.Menus.EditMenu.Open(game, this, inputState, true);
                    }
                    
                }



                // Hold-to-act: the press time is stored, and once X has been held for more than
                // 200 ms CopyAndPaste runs. The time is then set to DateTime.MaxValue, which makes
                // the elapsed time negative, so the action fires only once per press. Releasing
                // the button also resets it.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.X }))
                {
                    mrcc = DateTime.Now;
                }

                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.X }))
                {

                    if ((DateTime.Now - mrcc).TotalMilliseconds > 200)
                    {
                        CopyAndPaste(game);
                        mrcc = DateTime.MaxValue;

                    }

                    
                }
                else
                {
                    mrcc = DateTime.MaxValue;
                }

                // Same hold pattern as above: B or Delete must be held for more than 200 ms before
                // the current block is cleared, and it clears once per press.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Delete }))
                {
                    mrdc = DateTime.Now;
                }

                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Delete }))
                {

                    if ((DateTime.Now - mrdc).TotalMilliseconds > 200)
                    {
                        ClearCurrentBlock(game);
                        mrdc = DateTime.MaxValue;

                    }


                }
                else
                {
                    mrdc = DateTime.MaxValue;
                }

                // L opens the insert screen for the block under the cursor, but not on the master
                // channel. Clearing aButtonLastPressed keeps a following A press from counting as
                // a double tap.
                if (inputState.IsKeyboardKeyJustPressed(Keys.L))
                {
                    if (!game.MasterSong.OrderedChannels[CursY].IsMaster)
                    {
                        aButtonLastPressed = DateTime.MinValue;
                        var block = game.MasterSong.SafeGetBlock(CursX, currentChannel);
                        OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, block?.Pack, block?.Loop, block?.Slice, game);


                    }

                }

                // A, Left Shift or left click. A second press within 200 ms of the previous one is
                // a double tap that opens the insert screen for the lane's channel, as long as the
                // lane has a channel and it is not the master. Any other press records its time,
                // restarts the hold counter and anchors a selection at the cursor.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {
                    if ((DateTime.Now - aButtonLastPressed).TotalMilliseconds < 200)
                    {
                        if (game.MasterSong.LaneHolders[CursY].Channel != null && !game.MasterSong.LaneHolders[CursY].Channel.IsMaster)
                        {
                            aButtonLastPressed = DateTime.MinValue;
                            var block = game.MasterSong.SafeGetBlock(CursX, game.MasterSong.LaneHolders[CursY].Channel);
                            OpenInsertLoopScreen(currentChannel.ChannelFormat, block?.Pack, block?.Loop, block?.Slice, game);
                        }
                    }


                    else
                    {

                        aButtonLastPressed = DateTime.Now;
                        aButtonHeldCount = 0;


                        InitialSelectStart = new Vector2(CursX, CursY);
                        InitialSelectEnd = new Vector2(CursX, CursY);
                    }
                }

                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {
                    // The counter goes up once per frame while the button is held, so the
                    // thresholds below are measured in frames, not time.
                    aButtonHeldCount++;

                    // After exactly 30 held frames the in-progress selection is taken from the
                    // anchor captured on press.
                    if (aButtonHeldCount == 30)
                    {


                        InProgressSelectStart = InitialSelectStart;
                        InProgressSelectEnd = InitialSelectEnd;

                    }


                }

                // After more than 30 held frames the selection is rebuilt every frame: the corners
                // are put in min/max order and then grown to include the cursor. Example:
                // in-progress corners (5,2) and (3,4) give start (3,2) and end (5,4); with the
                // cursor at (7,1) they become start (3,1) and end (7,4).
                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }) && aButtonHeldCount > 30)
                {


                    SelectStart = InProgressSelectStart;
                    SelectEnd = InProgressSelectEnd;

                    float startXNorm = Math.Min(InProgressSelectStart.X, InProgressSelectEnd.X);
                    float endXNorm = Math.Max(InProgressSelectStart.X, InProgressSelectEnd.X);

                    float startYNorm = Math.Min(InProgressSelectStart.Y, InProgressSelectEnd.Y);
                    float endYNorm = Math.Max(InProgressSelectStart.Y, InProgressSelectEnd.Y);

                    SelectStart = new Vector2(startXNorm, startYNorm);
                    SelectEnd = new Vector2(endXNorm, endYNorm);

                    if (CursX < SelectStart.X) SelectStart = new Vector2(CursX, SelectStart.Y);
                    if (CursY < SelectStart.Y) SelectStart = new Vector2(SelectStart.X, CursY);

                    if (CursX > SelectEnd.X) SelectEnd = new Vector2(CursX, SelectEnd.Y);
                    if (CursY > SelectEnd.Y) SelectEnd = new Vector2(SelectEnd.X, CursY);
                   

                }

            }
            return false;

        }




        /// <summary>
        /// Builds the hit and draw rectangles for one channel header's controls. All sizes and
        /// offsets are design units scaled by limitedVerticalZoom, except the volume and grab bar
        /// heights, which use VerticalZoom.
        /// </summary>
        public ChannelHeaderRectangles GetChannelHeaderRectangles(int chanNumber, Vector2 headerPos)
        {

            // Each control's top is pushed down by this offset and its height shrunk by the same
            // amount.
            float visiblityOffset = 2.5f * limitedVerticalZoom;

            float inset = 18;
            float inset2 = 18;

            float sc_height = 50;
            float sc_width = 39;

            float inset3 = 82;



            ChannelHeaderRectangles rects = new ChannelHeaderRectangles();

            float channelHeight = this.channelHeight * VerticalZoom;



            // The X position is forced to -20 whatever headerPos says, so every control's X
            // depends only on zoom; the +20 in the volume rectangle cancels it back to screen
            // column 0.
            headerPos = new Vector2(-20, headerPos.Y);
            float channelHeader_widthX = channelHeaderWidth * limitedVerticalZoom;

            // Equals 18 * headerWidth / 159, so at a header width of 159 the volume strip is 18 px
            // wide and scales in proportion otherwise.
            float widthObjSize = (18f / (((150.0f + 9) / channelHeader_widthX)));


            // The volume strip sits flush with the right edge of the header and spans the whole
            // channel height.
            rects.VolumeRectangle = new Rectangle((int)(headerPos.X + 20 + (channelHeader_widthX - widthObjSize)), (int)(headerPos.Y), (int)(widthObjSize), (int)channelHeight);

            // Mute, solo and close share one row. At zoom 1 its top is headerPos.Y + 42.5 + 2.5 =
            // +45 and its height is 18 - 2.5, truncated to 15.
            rects.MuteRectangle = new Rectangle((int)(headerPos.X + 17 * limitedVerticalZoom), (int)(headerPos.Y + ((sc_height - 7.5f) * limitedVerticalZoom) + visiblityOffset), (int)(sc_width * limitedVerticalZoom), (int)(inset * limitedVerticalZoom - visiblityOffset));
            rects.SoloRectangle = new Rectangle((int)(headerPos.X + ((sc_width + 21) * limitedVerticalZoom)), (int)(headerPos.Y + ((sc_height - 7.5f) * limitedVerticalZoom) + visiblityOffset), (int)(sc_width * limitedVerticalZoom), (int)(inset * limitedVerticalZoom - visiblityOffset));

            rects.CloseRectangle = new Rectangle((int)(headerPos.X + (sc_width + 21 + 17 + 25.5f) * limitedVerticalZoom), (int)(headerPos.Y + ((sc_height - 7.5f) * limitedVerticalZoom) + visiblityOffset), (int)(inset2 * limitedVerticalZoom), (int)(inset * limitedVerticalZoom - visiblityOffset));

            // The blue and red bars are stacked rows at design offsets 2.5 and 22.5 from the
            // header top, both 82 units wide.
            rects.BlueRectangle = new Rectangle((int)(headerPos.X + 17 * limitedVerticalZoom), (int)(headerPos.Y + (inset2 - 15.5f) * limitedVerticalZoom + visiblityOffset), (int)(inset3 * limitedVerticalZoom), (int)(inset * limitedVerticalZoom - visiblityOffset));
            rects.RedRectangle = new Rectangle((int)(headerPos.X + 17 * limitedVerticalZoom), (int)(headerPos.Y + (38 - 15.5f) * limitedVerticalZoom + visiblityOffset), (int)(inset3 * limitedVerticalZoom), (int)(inset * limitedVerticalZoom - visiblityOffset));


            // The grab bar is three times the scaled 20-unit height, less the visibility offset.
            rects.GrabBar = new Rectangle((int)(headerPos.X + 125.5f * limitedVerticalZoom), (int)(headerPos.Y + (18 - 15.5f) * limitedVerticalZoom + visiblityOffset), (int)(20f * limitedVerticalZoom), (int)((20f * VerticalZoom - visiblityOffset) * 3));

            return rects;

        }



        /// <summary>
        /// Only acts while the mouse is active. Ctrl+wheel changes vertical zoom and Alt+wheel
        /// changes horizontal zoom by 10% of the current value. The plain wheel scrolls lanes and
        /// Shift+wheel scrolls time.
        /// </summary>
        public void HandleMouseWheel(StateAwareInputState inputState)
        {


            if (inputState.MouseActive)
            {
                if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
                {
                    // On scroll up, the Ctrl and Alt checks do not exclude each other, so holding
                    // both changes both zooms. On scroll down, each zoom needs the other modifiers
                    // released.
                    if (inputState.IsKeyboardKeyDown(Keys.LeftControl) && inputState.IsKeyboardKeyUp(Keys.LeftShift))
                    {
                        // Zoom steps multiply, so they don't undo each other exactly: 1.0 up gives
                        // 1.1, and down from there gives 0.99.
                        VerticalZoom += VerticalZoom * 0.1f;
                    }
                    if (inputState.IsKeyboardKeyDown(Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Keys.LeftShift))
                    {
                        HorizontalZoom += HorizontalZoom * 0.1f;
                    }
                    if (inputState.IsKeyboardKeyUp(Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Keys.LeftControl) && inputState.IsKeyboardKeyUp(Keys.LeftShift))
                    {
                       
                        // The cursor moves together with the offset so it keeps its on-screen
                        // position.
                        YScrollOffset--;

                        CursY--;
                    } if (inputState.IsKeyboardKeyUp(Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Keys.LeftControl) && inputState.IsKeyboardKeyDown(Keys.LeftShift))
                    {
                        
                        XScrollOffset++;

                        CursX++;
                    }

                }

                if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
                {
                    if (inputState.IsKeyboardKeyDown(Keys.LeftControl) && inputState.IsKeyboardKeyUp(Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Keys.LeftShift))
                    {
                        VerticalZoom -= VerticalZoom * 0.1f;
                    }
                    if (inputState.IsKeyboardKeyDown(Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Keys.LeftControl) && inputState.IsKeyboardKeyUp(Keys.LeftShift))
                    {
                        HorizontalZoom -= HorizontalZoom * 0.1f;
                    }
                    if (inputState.IsKeyboardKeyUp(Keys.LeftControl) && inputState.IsKeyboardKeyUp(Keys.LeftAlt) && inputState.IsKeyboardKeyUp(Keys.LeftShift))
                    {
                       
                        YScrollOffset++;

                        CursY++;
                    }
                    if (inputState.IsKeyboardKeyUp(Keys.LeftControl) && inputState.IsKeyboardKeyUp(Keys.LeftAlt) && inputState.IsKeyboardKeyDown(Keys.LeftShift))
                    {
                        XScrollOffset--;

                        CursX--;

                    }


                }
            }

        }

        /// <summary>
        /// A pointer of -1 means the undo buffer has no entries; callers store an undo entry
        /// afterwards to seed it.
        /// </summary>
        public void ClearUndo()
        {
            UndoBuffer = new List<string>();
            UndoPointer = -1;
        }


        /// <summary>
        /// Shows a welcome message, then saves the account's access token into user settings and
        /// writes the settings out.
        /// </summary>
        public void LoggedIn(SelbevexCoreGame game)
        {
            Messaging.NewMessage("Logged in to selbevex central", $"Welcome, {game.ValleVio.UserName}! Good to have you.", AlertTypes.saxamaboom);
            
            game.UserSettings.ECAccessToken = game.ValleVio.AccessToken;
            game.DoSaveSettings();
        }



        /// <summary>
        /// Runs only if there are no unsaved changes or the user confirms. The new song replaces
        /// MasterSong, and undo is reset and seeded with it so the empty song is the first undo
        /// state.
        /// </summary>
        public void NewSong(SelbevexCoreGame game, List<ContextMenu.ContextMenuModel.MenuItem> localSongOptions = null, bool isFromFatMenu = false)
        {
            

            

            Menus.MenuActions.OnlyDoIfNoUnsavedChangesOrUserConfirms(game, () =>
            {
                game.MasterSong = new SongData(true);
                // Undo is reset on the SequencerScreen instance the screen manager returns, not on
                // this.
                ScreenManager.GetScreenOfType<SequencerScreen>().ClearUndo();
                ScreenManager.GetScreenOfType<SequencerScreen>().StoreUndo(game);


                // With no options list nothing else is shown. Otherwise the options open as a
                // tabbed context window, or as a full-screen menu when the call comes from that
                // menu.
                if (localSongOptions != null)
                {
                    if (!isFromFatMenu)
                    {
                        ScreenManager.AddScreen(new ContextWindow(game.Assets, new ContextMenu.ContextMenuModel { ContextMenuItems = localSongOptions }, new List<ContextWindow.GetNewMenuModel>()
                    {
                        new ContextWindow.GetNewMenuModel( ()=>new ContextMenu.ContextMenuModel { ContextMenuItems = localSongOptions, TabTitle = "Song Options"} )

                    }, "Song Options"));
                    }
                    else
                    {
                        ScreenManager.AddScreen(new FullScreenMenu(assets, new FullScreenMenu.MenuModel { MenuItems = localSongOptions }));
                    }
                }
            });
        }


        /// <summary>
        /// For a channel of type "master", the given pack is replaced with Solids.VizGuid before
        /// the screen opens. The screen's result is passed to InsertAction.
        /// </summary>
        public void OpenInsertLoopScreen(string channelType, Guid? pack, Guid? loop, int? slice, SelbevexCoreGame game)
        {


            InsertLoopScreen screen = new InsertLoopScreen(assets, channelType, channelType == "master" ? Solids.VizGuid :  pack, loop, slice, (result) =>
            {
                InsertAction(result, game);

            });


            ScreenManager.AddScreen(screen);

        }

        /// <summary>
        /// Writes at CursX/CursY as they are when the callback runs, not when the screen was
        /// opened. A slice of 0 inserts the whole loop as slices 0 to 3 across four columns from
        /// the cursor. Any other value is 1-based, so Slice 3 stores slice 2 in the cursor cell. A
        /// single undo entry covers the whole insertion.
        /// </summary>
        private void InsertAction(InsertLoopScreen.InsertModel insertModel, SelbevexCoreGame game)
        {


            if (insertModel.Slice == 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    SetSlice(CursX + i, CursY, game.MasterSong, insertModel.Pack, insertModel.Loop, insertModel.BetterLoop, i);
                }
            }
            else
            {
                SetSlice(CursX, CursY, game.MasterSong, insertModel.Pack, insertModel.Loop, insertModel.BetterLoop, insertModel.Slice - 1);
            }



            StoreUndo(game);
        }

        /// <summary>
        /// Reuses the existing block at the cell or creates one, overwrites its pack, loop and
        /// slice fields, and writes it back to the lane's channel.
        /// </summary>
        private void SetSlice(int x, int y, SongData masterSong, Guid pack, Guid loop, Guid betterLoop, int slice)
        {
            SongData.BlockData bd = masterSong.SafeGetBlock(x, masterSong.LaneHolders[y].Channel) ?? new SongData.BlockData();
            bd.Slice = slice;
            bd.Loop = loop;
            bd.BetterLoop = betterLoop;
            bd.Pack = pack;
            masterSong.SafeSetBlock(x, masterSong.LaneHolders[y].Channel, bd, false);
        }
    }
}
