/*
 * Turns each frame's mouse, keyboard and gamepad state into sequencer cursor, view and channel
 * changes. UpdateInput first maps the pointer to a grid cursor: a column, a quarter sub-position
 * and a lane. Because GetMode reads CursY, that mapping runs before Mode is recomputed. It then
 * handles the fullscreen title buttons, channel drag reordering, global shortcuts and clicks in
 * the channel header column, and finally hands off to a handler for the current Mode. An active
 * channel drag returns early, so nothing after it runs that frame. The cursor helpers share CursX,
 * CursY, cursXSubPos and the scroll offsets, and they clamp those values after moving them.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using selbevex.Helpers;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen, IScreen
    {
        /// <summary>
        /// Returns the result of the mode-specific handler, or false while a channel is being
        /// dragged or when Mode matches none of the switch cases.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            MouseMode = inputState.MouseActive;
            if (inputState.MouseActive)
            {
                // Scales the header column width by limitedVerticalZoom rather than VerticalZoom,
                // matching the header width used for hit tests further down and in ShowMixer.
                channelHeaderActualSize = channelHeaderWidth * limitedVerticalZoom;
                // Position snapping stays on unless LeftShift or LeftTrigger is held.
                lockPosition = !inputState.IsComboButtonDown(new ComboInput
                {
                    GamePadButton = Buttons.LeftTrigger, Key = Keys.LeftShift
                });
                var mousePos = inputState.CurrentState.MouseState.Position.ToVector2();
                // Grid coordinates start right of the channel header column and below the top
                // header band of height headerSize.
                var relativePos = mousePos - new Vector2(channelHeaderActualSize, headerSize);
                // A pointer over the headers or the top band leaves the cursor where it was.
                if (relativePos.X >= 0 && relativePos.Y >= 0)
                {
                    // While isPointClicking is set, the pointer does not move the cursor.
                    if (!isPointClicking)
                    {
                        actualSliceWidth = sliceWidth * HorizontalZoom;
                        // Example: slice width 40 after zoom, pointer 130 px into the grid,
                        // XScrollOffset 2: ncursx = 3.25 + 2 = 5.25, so CursX = 5, fractional =
                        // 0.25 and cursXSubPos = round(1.0) = 1.
                        var ncursx = relativePos.X / actualSliceWidth + XScrollOffset;
                        CursX = (int)Math.Floor(ncursx);
                        var fractional = ncursx - CursX;
                        // Rounds to the nearest quarter column, so the value falls between 0 and
                        // 4.
                        cursXSubPos = (int)Math.Round(fractional * 4, MidpointRounding.AwayFromZero);
                        if (lockPosition)
                        {
                            cursXUnlockedPosition = 0;
                        }
                        else
                        {
                            // Keeps the unrounded remainder in quarter units. Rounding leaves it
                            // between -0.5 and 0.5. Example: fractional 0.3 gives 1.2, which
                            // rounds to 1 and leaves 0.2.
                            cursXUnlockedPosition = (fractional * 4 - cursXSubPos);
                            // A negative remainder means rounding went up, so the sub-position
                            // steps back one quarter to make the remainder non-negative. Example:
                            // fractional 0.2 gives 0.8, which rounds to 1 and leaves -0.2; the
                            // sub-position becomes 0 and the remainder 0.8.
                            if (cursXUnlockedPosition < 0)
                            {
                                cursXSubPos--;
                                cursXUnlockedPosition = (fractional * 4 - cursXSubPos);
                                // Borrows a quarter from the previous column, the same wrap
                                // UpdateInputQuarterCursorPos uses; at column 0 the sub-position
                                // is held at 0.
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
                        }
                        actualChannelHeight = channelHeight * VerticalZoom;
                        // The row pitch is the zoomed channel height plus channelGap. Example:
                        // height 60, gap 4, pointer 140 px down, YScrollOffset 0: 140 / 64 = 2.19,
                        // so lane 2.
                        var ncursy = relativePos.Y / (actualChannelHeight + channelGap) + YScrollOffset;
                        // With no lanes the cursor goes to row 0; otherwise it is clamped to the
                        // last lane index, which comes out as -1 for an empty list.
                        if (game.MasterSong.LaneHolders == null)
                        { ncursy = 0; }
                        else if (ncursy >= game.MasterSong.LaneHolders.Count)
                        {
                            ncursy = game.MasterSong.LaneHolders.Count - 1;
                        }

                        CursY = (int)ncursy;
                    }
                }
            }

            // Outside playback, pro automation songs take their mode from the lane under the
            // cursor, so this must follow the CursY update above.
            if (Mode != SequencerMode.PlayBack && game.MasterSong.LaneHolders != null)
            {
                if (game.MasterSong.UsingProAutomation) Mode = GetMode(game, CursY);
            }
            if (MouseMode)
            {
                // When the mouse is inactive, mousePos is set to (-1,-1) below, which fails the
                // header test's Y > headerSize check and so skips all header hover handling.
                mousePos = inputState.CurrentState.MouseStatePosition;

                if(game.Settings.FullScreen)
                {
                    // In fullscreen, two 60x30 buttons sit at the top right: restore at
                    // rightEdge-120 and close at rightEdge-60. Close quits only after the
                    // unsaved-changes check.
                    hoveringRestoreButton = new Rectangle(game.rightEdge - 120, 0, 60, 30).Contains(mousePos);
                    hoveringCloseButton = new Rectangle(game.rightEdge - 60, 0, 60, 30).Contains(mousePos);
                    if(hoveringRestoreButton && inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                        game.ToggleFullScreen();
                    if (hoveringCloseButton && inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                        selbevex.Screens.Menus.MenuActions.OnlyDoIfNoUnsavedChangesOrUserConfirms(game, () => selbevex.Screens.Menus.MenuActions.QuitGame(game));  
                }

                // Releasing the left button ends the drag before the drag step runs, so a release
                // frame never swaps channels.
                if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse) && dragChannel != null)
                {
                    dragChannel = null;
                }

                var channelActualHeight = channelHeight * VerticalZoom;
                if (dragChannel != null)
                {
                    // diff is the vertical travel since the last swap. Once it passes one channel
                    // height, the dragged channel trades Position with its neighbour and the
                    // offset resets, so each further swap needs another full height. Example:
                    // height 60, offset 300, pointer at 235 gives diff -65, which swaps upward.
                    var diff = mousePos.Y - dragChannelOffset;
                    if (diff < -channelActualHeight)
                    {
                        var currentPosition = dragChannel.Position;
                        // Sorting descending and taking the first lower Position picks the channel
                        // immediately before the dragged one.
                        var nextChannel = game.MasterSong.OrderedChannels.OrderByDescending(x => x.Position).FirstOrDefault(x => x.Position < currentPosition);
                        if (nextChannel != null)
                        {
                            var nextPosition = nextChannel.Position;
                            // An upward swap only happens when the neighbour's Position is not
                            // negative.
                            if (nextPosition >= 0)
                            {
                                dragChannel.Position = nextPosition;
                                nextChannel.Position = currentPosition;
                                dragChannelOffset = mousePos.Y;
                            }
                        }
                    }

                    if (diff > channelActualHeight)
                    {
                        var currentPosition = dragChannel.Position;
                        // Sorting ascending and taking the first higher Position picks the channel
                        // immediately after the dragged one.
                        var nextChannel = game.MasterSong.OrderedChannels.OrderBy(x => x.Position).FirstOrDefault(x => x.Position > currentPosition);
                        if (nextChannel != null)
                        {
                            var nextPosition = nextChannel.Position;
                            dragChannel.Position = nextPosition;
                            nextChannel.Position = currentPosition;
                            dragChannelOffset = mousePos.Y;
                        }
                    }

                    // While a drag is active, the shortcuts, header handling and mode handlers
                    // below are skipped.
                    return false;
                }
            }
            else
            {
                mousePos = new Vector2(-1, -1);
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Home }))
            {
                CursX = 0;
                XScrollOffset = 0;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.End }))
            {
                CursX = game.MasterSong.SongLength;
                // Puts the song end about half a screen into view. Example: SongLength 200 with 32
                // visible columns gives an offset of 184. Short songs produce a negative offset,
                // which UpdateInputCursorPos clamps to 0.
                XScrollOffset =  game.MasterSong.SongLength - (numberOfVisibleColumns / 2);
            }

            if (inputState.IsKeyboardKeyDown(Keys.LeftControl))
            {
                if (inputState.IsKeyboardKeyJustPressed(Keys.S))
                {
                    // Ctrl+S saves to the existing path, but falls back to Save As when the song
                    // has no path or Shift is held.
                    if (string.IsNullOrWhiteSpace(game.MasterSong.FileSystemPath) || inputState.IsKeyboardKeyDown(Keys.LeftShift))
                    {
                        CloudSaveAs(game, "");
                    }
                    else
                    {
                        selbevex.Screens.Menus.MenuActions.CloudSave(game, "");
                    }
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.O))
                {
                    selbevex.Screens.Menus.CloudFolder.Open(game, inputState, "", false);
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.Z))
                {
                    Undo(game);
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.Y))
                {
                    Redo(game);
                }
            }

            // With Mac-style menus, a click in the top 30 px runs the selected menu item's Action,
            // if one is set.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && MouseMode)
            {
                if (mousePos.Y < 30)
                {
                    if (SelectedMacMenu != null)
                    {
                        if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                        {
                            SelectedMacMenu.Action?.Invoke();
                        }
                    }
                }
            }

            // Tab or LeftShoulder opens the speed menu in every mode, playback included.
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Tab, GamePadButton = Buttons.LeftShoulder }))
            {
                OpenSpeedMenu(game);
            }

            if (Mode != SequencerMode.PlayBack)
            {
                if (inputState.IsComboButtonJustPressed(new ComboInput{Key = Keys.Escape, GamePadButton = Buttons.Back}))
                {
                    Menus.MainMenu.Open(game, inputState, this);
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.F2))
                {
                    // Editor switches set RequestedMode rather than Mode, so the switch below
                    // still runs the current mode's handler this frame.
                    RequestedMode = SequencerMode.TriggerFxEditor;
                    xAutomationSelectStart = new AutomationPackedPosition((int)SelectStart.X, (int)SelectStart.Y, 0);
                    // Adds one to the selection's end column, so the packed range reaches past the
                    // last selected column.
                    xAutomationSelectEnd = new AutomationPackedPosition((int)SelectEnd.X + 1, (int)SelectEnd.Y, 0);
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

                // Hover stays true while an amplitude edit with the mouse is in progress, even
                // after the pointer leaves the slider rectangle; drag-area mode suppresses the
                // rectangle test.
                hoveringLeftAutomation = (!dragAreaMode && MouseMode && leftAutomationSliderRect.Contains(inputState.CurrentState.MouseStatePosition)) || editAmpWithMouseModeLeft;
                hoveringRightAutomation = (!dragAreaMode && MouseMode && rightAutomationSliderRect.Contains(inputState.CurrentState.MouseStatePosition)) || editAmpWithMouseModeRight;
            }
            else
            {

                if (inputState.IsComboButtonJustPressed(new ComboInput{Key = Keys.Escape, GamePadButton = Buttons.Back}))
                {
                    visModeInPlayback = !visModeInPlayback;
                    // random.Next(5) returns 0 to 4, so the background index is 1 to 5.
                    var i = random.Next(5) + 1;
                    vizBg = game.NPC.ContentLoad("Content\\vizbg\\" + i);
                }
            }

            if (dragChannel == null)
            {
                // Outside a drag, the highlighted header follows the cursor lane unless the
                // pointer overrides it below.
                activeHeaderChan = CursY;
            }
            var cashSize = channelHeaderWidth * limitedVerticalZoom;
            // Only runs when the pointer is inside the header column and below the top band.
            if (mousePos.X < cashSize && mousePos.Y > headerSize)
            {
                var actualChannelHeight = channelHeight * VerticalZoom;
                var gap = 4;
                actualSliceWidth = sliceWidth * HorizontalZoom;
                
                var useMouse = mousePos - new Vector2(0, headerSize);
                // Example: row height 60, gap 4, pointer 130 px below the band: floor(130 / 64) =
                // 2, plus YScrollOffset.
                var whateverChan = (int)Math.Floor(useMouse.Y / (actualChannelHeight + gap)) + YScrollOffset;
                // Rebuilds that lane's header rectangle without the gap, so a pointer resting in a
                // gap keeps activeHeaderChan on the cursor lane.
                var rect = new Rectangle(0, (int)((whateverChan - YScrollOffset) * (actualChannelHeight + gap) + headerSize), (int)cashSize, (int)actualChannelHeight);
                // Rows past the last lane fall through to the add-channel button branch.
                if (whateverChan < channelLanes(game.MasterSong))
                {
                    if (MouseMode && rect.Contains(mousePos))
                    {
                        activeHeaderChan = whateverChan;
                    }

                    mouseOverHeaders = true;
                    var chanRects = GetChannelHeaderRectangles(activeHeaderChan, rect.ToVector2());

                    hoveringMute = chanRects.MuteRectangle.Contains(mousePos);
                    hoveringSolo = chanRects.SoloRectangle.Contains(mousePos);
                    hoveringBlue = chanRects.BlueRectangle.Contains(mousePos);
                    hoveringRed = chanRects.RedRectangle.Contains(mousePos);
                    hoveringGrab = chanRects.GrabBar.Contains(mousePos);
                    hoveringVolume = chanRects.VolumeRectangle.Contains(mousePos);
                    hoveringClose = chanRects.CloseRectangle.Contains(mousePos);

                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && activeHeaderChan < game.MasterSong.LaneHolders.Count)
                    {
                        var chan = game.MasterSong.LaneHolders[activeHeaderChan].Channel;
                        
                        // The master channel ignores mute and solo toggles.
                        if (hoveringMute && !chan.IsMaster) chan.IsMuted = !chan.IsMuted;
                        if (hoveringSolo && !chan.IsMaster) chan.IsSolo = !chan.IsSolo;
                        // Blue and red open the same filter menu, with the boolean set to false
                        // for blue and true for red.
                        if (hoveringBlue)
                        {
                            OpenSetFilterMenu(game, activeHeaderChan, false, inputState);
                        }

                        if (hoveringRed)
                        {
                            OpenSetFilterMenu(game, activeHeaderChan, true, inputState);
                        }

                        // Lane 0 cannot be grabbed. The press position becomes the drag reference
                        // for the swap threshold above.
                        if (hoveringGrab && activeHeaderChan > 0)
                        {
                            dragChannel = game.MasterSong.LaneHolders[activeHeaderChan].Channel;
                            dragChannelOffset = mousePos.Y;
                        }

                        if (hoveringUp && activeHeaderChan > 0)
                        {
                            MoveChannelDown(game);
                        }

                        if (hoveringDown && activeHeaderChan < channelLanes(game.MasterSong))
                        {
                            MoveChannelUp(game);
                        }

                        if (hoveringClose)
                        {
                            OpenAdvancedChannelOptions(game, chan, inputState, false);
                        }
                    }

                    if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse))
                    {
                        // Holding the button sets the mixer from the pointer height in the volume
                        // bar: the top gives 1 and the bottom approaches 0. Example: bar 80 px
                        // tall with the pointer 20 px down gives 0.25, so Mixer is 0.75.
                        if (hoveringVolume && activeHeaderChan < game.MasterSong.LaneHolders.Count && game.MasterSong.LaneHolders[activeHeaderChan].Channel != null)
                        {
                            var differenceFromTop = (int)(mousePos.Y - chanRects.VolumeRectangle.Y);
                            var percentageFromTop = differenceFromTop / (float)chanRects.VolumeRectangle.Height;

                            game.MasterSong.LaneHolders[activeHeaderChan].Channel.Mixer = 1 - percentageFromTop;
                        }
                    }


                    showAddChannel = false;
                }
                else // hovers on add channel
                {
                    showAddChannel = true;
                    
                    mouseOverHeaders = true;
                    // The add-channel button is a square the size of a row, centred in the header
                    // column, in the row just past the last lane: headerSize plus (lanes -
                    // YScrollOffset) times (height + gap).
                    var y = headerSize + (actualChannelHeight * (channelLanes(game.MasterSong) - this.YScrollOffset)) + (gap * (channelLanes(game.MasterSong) - this.YScrollOffset));
                    var buttonRect = new Rectangle((int)(cashSize / 2 - (actualChannelHeight / 2)), (int)y, (int)actualChannelHeight, (int)actualChannelHeight);
                    addChanelFloatOver = buttonRect.Contains(mousePos);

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
                // The bottom 30 px strip opens the speed menu when SpeedMenuOnMouse is set, and a
                // click in its leftmost 30 px opens the main menu.
                if (inputState.CurrentState.MouseStatePosition.Y > game.bottomEdge - 30)
                {
                    if (game.UserSettings.SpeedMenuOnMouse)
                    {
                        OpenSpeedMenu(game, true);
                    }
                    if (inputState.CurrentState.MouseStatePosition.X < 30)
                    {
                        if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                            selbevex.Screens.Menus.MainMenu.Open(game, inputState, this);
                    }
                }
            }

            HandleScroll(inputState, game);
            HandleMouseWheel(inputState);

            // Dispatches on Mode, not RequestedMode, so a mode requested earlier this frame is not
            // handled here.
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
                case SequencerMode.ProLanes:
                    return UpdateInputProLanes(gameTime, game, inputState);
            }

            return false;
        }

        private void HandleScroll(StateAwareInputState inputState, SelbevexCoreGame game)
        {
        }

        /// <summary>
        /// mouseTriggered is passed to SpeedMenuScreen so it knows the pointer strip opened it.
        /// </summary>
        private void OpenSpeedMenu(SelbevexCoreGame game, bool mouseTriggered = false)
        {
            ScreenManager.AddScreen(new SpeedMenuScreen(assets, this, mouseTriggered));
        }

        /// <summary>
        /// Space or Start stops the song, leaves play mode and requests RevertMode. The lane cursor
        /// and the mixer shortcut stay active, and the F keys toggle which overlays the user
        /// settings show during playback.
        /// </summary>
        private bool UpdateInputPlayback(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.Space, GamePadButton = Buttons.Start }))
            {
                game.playMode = false;
                game.StopSong();
                RequestedMode = RevertMode;
            }

            UpdateInputYCursorPos(game, inputState);
            UpdateMixerInput(game, inputState);

            if (inputState.IsComboButtonJustPressed(new ComboInput {Key = Keys.F3, GamePadButton = Buttons.A}))
            {
                game.UserSettings.ShowAutomationInPlayback = !game.UserSettings.ShowAutomationInPlayback;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F2, GamePadButton = Buttons.X }))
            {
                game.UserSettings.ShowTFXDuringPlayback = !game.UserSettings.ShowTFXDuringPlayback;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F9 }))
            {
                game.UserSettings.GreenAutomationInPlayback = !game.UserSettings.GreenAutomationInPlayback;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F12 }))
            {
                game.UserSettings.YellowAutomationInPlayback = !game.UserSettings.YellowAutomationInPlayback;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F11 }))
            {
                game.UserSettings.RedAutomationInPlayback = !game.UserSettings.RedAutomationInPlayback;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F10 }))
            {
                game.UserSettings.BlueAutomationInPlayback = !game.UserSettings.BlueAutomationInPlayback;
            }

            return false;
        }

        /// <summary>
        /// Moves CursY by one row per press without clamping, so callers clamp it afterwards.
        /// </summary>
        public void UpdateInputYCursorPos(SelbevexCoreGame game, StateAwareInputState inputState)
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
        /// Scrolls at most one column per call to keep the cursor on screen. The step is skipped
        /// once after a click set the position, and the flag is always cleared.
        /// </summary>
        public void HandleHorizontalScreenBoundsForCursor()
        {
            if (!xposFromAClick)
            {
                if (CursX - XScrollOffset >= numberOfVisibleColumns)
                {
                    XScrollOffset++;
                }

                if (CursX - XScrollOffset < 0)
                {
                    XScrollOffset--;
                }
            }

            xposFromAClick = false;
        }

        /// <summary>
        /// Arrow steps scroll the view when the cursor would leave it. Scroll inputs move the view
        /// and the cursor together, so the cursor keeps its screen column.
        /// </summary>
        public void UpdateInputCursorPos(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (inputState.CursorRight)
            {
                CursX++;
                if (!xposFromAClick)
                {
                    if (CursX - XScrollOffset >= numberOfVisibleColumns)
                    {
                        XScrollOffset++;
                    }
                }
            }

            if (inputState.CursorLeft)
            {
                CursX--;
                if (!xposFromAClick)
                {
                    if (CursX - XScrollOffset < 0)
                    {
                        XScrollOffset--;
                    }
                }
            }

            xposFromAClick = false;

            if (CursX < 0)
            {
                CursX = 0;
            }

            if (CursY < 0)
            {
                CursY = 0;
            }
            
            // CursY may reach channelLanes, one row past the last lane index, which is the row
            // where the header area shows the add-channel button.
            if (CursY > channelLanes(game.MasterSong))
            {
                CursY = channelLanes(game.MasterSong);
            }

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

            // The lane cursor moves after the first clamp, so it is clamped again below.
            UpdateInputYCursorPos(game, inputState);

            if (CursY < 0) CursY = 0;
            if (CursY > channelLanes(game.MasterSong)) CursY = channelLanes(game.MasterSong);
        }


        /// <summary>
        /// Steps in quarter columns with four sub-positions per column. Example: column 5, sub 3,
        /// right gives column 6, sub 0; column 0, sub 0, left stays at column 0, sub 0.
        /// </summary>
        public void UpdateInputQuarterCursorPos(SelbevexCoreGame game, StateAwareInputState inputState)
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

            // Unlike UpdateInputCursorPos, this keeps CursY on an existing lane, at most
            // channelLanes - 1.
            if (CursY > channelLanes(game.MasterSong) - 1)
            {
                CursY = channelLanes(game.MasterSong) - 1;
            }

        }

        public void UpdateMixerInput(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            // Tests for held rather than just pressed, so ShowMixer runs on every frame the combo
            // is down.
            if (inputState.IsComboButtonDown(new ComboInput{ GamePadButton = Buttons.RightShoulder, Key = Keys.M }))
            {
                ShowMixer(game, inputState);
            }
        }

        private void ShowMixer(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            // Clamps the lane to the range 0 to channelLanes - 1 before indexing LaneHolders.
            var lane = CursY;

            if (lane >= channelLanes(game.MasterSong))
            {
                lane = channelLanes(game.MasterSong) - 1;
            }

            if (lane < 0) lane = 0;

            var actualChannelHeight = channelHeight * VerticalZoom;
            // Also updates limitedVerticalZoom, which UpdateInput uses for the header column
            // width.
            limitedVerticalZoom = Math.Min(1.5f, VerticalZoom);
            var cashSize = channelHeaderWidth * limitedVerticalZoom;

            // Example: headerSize 50, height 60, channelGap 4, lane 3, YScrollOffset 1: y = 50 +
            // 120 + 8 = 178, so the mixer opens beside that lane's header.
            var y = headerSize + (actualChannelHeight * (lane - this.YScrollOffset)) + (channelGap * (lane - this.YScrollOffset));
            var rect = new Rectangle((int)cashSize, (int)y, (int)actualChannelHeight, (int)actualChannelHeight);
            ScreenManager.AddScreen(new MixerScreen(assets, this, game.MasterSong.LaneHolders[lane].Channel, rect.ToVector2(), inputState));
        }
    }
}
