/*
 * Turns keyboard, mouse and gamepad input into edits of a song's automation lanes.
 * UpdateInputAutomation runs once per update. It maps the mouse onto the grid, scrolls, picks the
 * lane, builds a selection by holding a button, and lets sliders, sticks or step keys change the
 * first selected cell's start values and the last cell's end values, then re-spreads the selection
 * as a straight ramp. Start, end and amp edits go through the Get/Set/Add helpers, which find a
 * block from a virtualized X and use X modulo 4 as the cell index. The selection properties order
 * the two stored positions into a start and an exclusive end, and the menu, trick and copy code
 * work on that same cell range on the start row.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using selbevex.Resources;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Handles one update of input for the automation view and always returns false, including
        /// on the early returns after a clipboard shortcut. Playback and quarter-cursor input are
        /// handled before anything else, so they still run on updates that end early.
        /// </summary>
        public bool UpdateInputAutomation(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            // Set by any slider, stick or step edit during this update; when set, the selection is
            // re-interpolated near the end of the method.
            bool larbit = false;

            HandlePlayBack(gameTime, game, inputState);

            UpdateInputQuarterCursorPos(game, inputState);

            mousePos = inputState.CurrentState.MouseStatePosition;

            // The grid starts after the channel header, scaled by limitedVerticalZoom; the mouse
            // counts as over the grid only right of this and below headerSize.
            var track1Start = channelHeaderWidth * limitedVerticalZoom;

            if (inputState.IsKeyboardKeyDown(Keys.LeftControl))
            {
                // Cut copies first, so the buffer receives the values as they were before
                // ClearAutomationArea runs. Each shortcut returns at once, so no mouse, scroll or
                // selection input is handled in that update.
                if (inputState.IsKeyboardKeyJustPressed(Keys.X))
                {
                    CopyAutomationArea(game);
                    ClearAutomationArea(game);
                    return false;
                }
                else if (inputState.IsKeyboardKeyJustPressed(Keys.C))
                {
                    CopyAutomationArea(game);
                    return false;
                }
                else if (inputState.IsKeyboardKeyJustPressed(Keys.V))
                {
                    PasteAutomationArea(game);
                    return false;
                }
            }

            // The mouse-to-grid mapping is skipped while the mouse is over either automation
            // slider, so slider drags never move the cursor.
            if (mousePos.X > track1Start && mousePos.Y > headerSize && hoveringLeftAutomation == false && hoveringRightAutomation == false)
            {
                // dragAreaMode is set on a fresh left press in the grid and keeps the slider
                // branch below from taking over while the button stays down.
                if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && dragAreaMode == false)
                {
                    dragAreaMode = true;
                    System.Diagnostics.Debug.WriteLine("drag mode started");
                }

                // The flag is cleared only inside this block, so a release outside the grid leaves
                // it set until the mouse comes back over the grid with the button up.
                if (inputState.IsMouseButtonDown(MouseButtons.LeftMouse) == false && dragAreaMode == true)
                {
                    dragAreaMode = false;
                    System.Diagnostics.Debug.WriteLine("drag mode ended");
                }

                // Mouse position relative to the top-left corner of the grid area.
                var trueM = mousePos - new Vector2(track1Start, headerSize);

                float channelHeightZoomed = channelHeight * this.VerticalZoom;
                float channelYGap = 4;
                float sliceWidthZoomed = sliceWidth * this.HorizontalZoom;
                
                // ypos holds the visible column index; adding XScrollOffset gives the absolute
                // column.
                int ypos = (int)Math.Floor(trueM.X/sliceWidthZoomed);

                MouseCursX = ypos + XScrollOffset;

                // The leftover distance inside a column, as a fraction, is split into four
                // quarters. With a zoomed slice width of 40 and trueM.X of 130: column 3,
                // remainder 10, fraction 0.25, times 4 gives quarter 1. The result is in the range
                // 0 to 3 for a non-negative X.
                var modulus = trueM.X % sliceWidthZoomed;
                var modulDelta = modulus / sliceWidthZoomed;
                var modTimesFour = modulDelta * 4;
                var floorTimes = Math.Floor(modTimesFour);
                
                MouseCursXSub = (int)floorTimes;

                // Rows are separated by a 4 pixel gap. With a zoomed channel height of 36 the row
                // pitch is 40, so a Y of 95 falls in row 2 before the scroll offset is added.
                MouseCursY = (int)Math.Floor(trueM.Y / (channelHeightZoomed + channelYGap)) + YScrollOffset;
                

                // Either mouse button moves the edit cursor, including its quarter position, to
                // the cell under the mouse.
                if ((inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || inputState.IsMouseButtonDown(MouseButtons.RightMouse)) && hoveringLeftAutomation == false && hoveringRightAutomation == false)
                {
                    this.yposFromAClick = true;
                    this.xposFromAClick = true;

                    CursY = MouseCursY;
                    CursX = MouseCursX;
                    cursXSubPos = MouseCursXSub;
                }
            } else
            {
                // -1 marks that the mouse is not over the grid.
                MouseCursX = -1;
            }

            drawMouseCursor = inputState.MouseActive;

            // Scrolling moves the offset and the cursor together, so the cursor stays at the same
            // place on screen.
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

            // Both offsets are clamped at zero only after all four scroll checks have run.
            if (XScrollOffset < 0) XScrollOffset = 0;
            if (YScrollOffset < 0) YScrollOffset = 0;

            UpdateMixerInput(game, inputState);

            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.P }))
            {
                OpenSetFilterSpeed(game, inputState);
            }

            // The function keys pick the index into each block's AutomationSystem: F9 gives 0, F10
            // gives 2, F11 gives 1 and F12 gives 3.
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F9 }))
            {
                CurrentAutomationEdit = 0;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F12 }))
            {
                CurrentAutomationEdit = 3;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F11 }))
            {
                CurrentAutomationEdit = 1;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { Key = Keys.F10 }))
            {
                CurrentAutomationEdit = 2;
            }

            // Slider editing only happens while the mouse is over a slider and no grid drag is in
            // progress; otherwise the selection-building input below runs instead.
            if ((hoveringLeftAutomation || hoveringRightAutomation) && !dragAreaMode)
            {
                if (hoveringLeftAutomation)
                {
                    Vector2 localDrag = inputState.CurrentState.MouseStatePosition - new Vector2(leftAutomationSliderRect.X, leftAutomationSliderRect.Y);

                    // Maps the mouse height to 0..1 with the top of the slider at 1. For a 200
                    // pixel slider and a local Y of 50, the result is 1 - 0.25 = 0.75. Values
                    // outside the rectangle are clamped.
                    float mouseSlidePercent = 1 - localDrag.Y / leftAutomationSliderRect.Height;
                    if (mouseSlidePercent < 0) mouseSlidePercent = 0;
                    if (mouseSlidePercent > 1) mouseSlidePercent = 1;

                    // The left button writes the slider value to Start of the first selected cell.
                    // The right button writes it to AmpStart. If both buttons are held, both
                    // fields get the same value in the same update.
                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }))
                    {
                        SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, mouseSlidePercent);
                        larbit = true;
                        editAmpWithMouseModeLeft = true;
                        LastLeftAutomationAdjusted = DateTime.Now;
                    }
                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }))
                    {
                        SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, mouseSlidePercent);
                        larbit = true;
                        editAmpWithMouseModeLeft = true;
                        LastLeftAutomationAdjusted = DateTime.Now;
                    }
                    // The left-slider edit mode flag is only cleared once both buttons are up.
                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }) == false && inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }) == false)
                    {
                        editAmpWithMouseModeLeft = false;
                    }
                    
                }

                if (hoveringRightAutomation)
                {
                    // Works like the left slider but targets the End and AmpEnd fields of the last
                    // selected cell.
                    Vector2 localDrag = inputState.CurrentState.MouseStatePosition - new Vector2(rightAutomationSliderRect.X, rightAutomationSliderRect.Y);

                    float mouseSlidePercent = 1 - localDrag.Y / rightAutomationSliderRect.Height;
                    if (mouseSlidePercent < 0) mouseSlidePercent = 0;
                    if (mouseSlidePercent > 1) mouseSlidePercent = 1;

                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }))
                    {
                        // The selection end is exclusive, so the last cell is one before
                        // AutomationSelectEnd. The guard skips the edit when that index would be
                        // negative. The row always comes from the selection start.
                        if(AutomationSelectEnd.VirtualizedX - 1 >= 0) { 
                            SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, mouseSlidePercent);
                        larbit = true;
                        editAmpWithMouseModeRight = true;
                        LastRightAutomationAdjusted = DateTime.Now;
                        }
                    }
                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }))
                    {
                        if (AutomationSelectEnd.VirtualizedX - 1 >= 0)
                        {
                            SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, mouseSlidePercent);
                            larbit = true;
                            editAmpWithMouseModeRight = true;
                            LastRightAutomationAdjusted = DateTime.Now;
                        }
                    }
                    if (inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.RightMouse }) == false && inputState.IsComboButtonDown(new ComboInput { MouseButton = MouseButtons.LeftMouse }) == false)
                    {
                        editAmpWithMouseModeRight = false;
                    }
                }

            } else
            {
                

                // A fresh press of the combo built from gamepad A, left shift and left mouse
                // records where the press began and restarts the hold counter.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {
                    initialAutomationSelectStart = CurrentAutomationPos;
                    automationSelectHold = 0;
                }

                // The counter advances once per update while the combo is held. At exactly 30
                // updates, the start is committed from where the press began. From 31 on, the end
                // follows the cursor on every update. A shorter tap sets neither end, so an
                // earlier selection stays in place.
                if (inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
                {
                    automationSelectHold++;
                    if (automationSelectHold == 30)
                    {
                        xAutomationSelectStart = initialAutomationSelectStart;
                    }
                    if (automationSelectHold > 30)
                    {
                        xAutomationSelectEnd = CurrentAutomationPos;
                    }
                }
                else
                {
                    // When the selection combo is not held, vertical cursor movement is handled
                    // instead.
                    UpdateInputYCursorPos(game, inputState);
                }
            }



            // Editing the selection values only happens when both ends are set and cover at least
            // one column.
            if (ShowAutomationSelect)
            {
                // Opening the menu is ignored over the sliders, because the right button edits amp
                // values there.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Y, Key = Keys.Enter, MouseButton = MouseButtons.RightMouse }) && hoveringLeftAutomation == false && hoveringRightAutomation == false)
                {
                    OpenAutomationCopyMenu(game, inputState);
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.X, Key = Keys.T }))
                {
                    OpenTrickMenu(game, inputState);
                }

                // While left trigger or left alt is held, stick and step edits go to the amp
                // fields instead of Start and End, and the filter-speed shortcut on B or R is
                // suppressed; the P shortcut above is not.
                var kickEdit = inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.LeftTrigger, Key = Keys.LeftAlt });

                if (!kickEdit)
                {
                    if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.R }))
                    {
                        OpenSetFilterSpeed(game, inputState);
                    }
                }

                // A 0.1 dead zone on the stick's Y axis. While held, the ramped stick value is
                // added on every update, and the Add helpers clamp the result to 0..1.
                if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) > 0.1f)
                {
                    if (kickEdit)
                    {
                        AddVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Left));
                    } else
                    {
                        AddVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Left));
                    }
                    
                    LastLeftAutomationAdjusted = DateTime.Now;
                    larbit = true;
                }

                if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
                {
                    if (kickEdit)
                    {
                        AddVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right));
                    } else
                    {
                        AddVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right));
                    }
                    
                    LastRightAutomationAdjusted = DateTime.Now;
                    larbit = true;
                }

                // A stick click or Q steps the first cell's value up to the next multiple of
                // 0.125. A value of 1 wraps to 0, so repeated presses cycle through the range.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.LeftStick, Key = Keys.Q }))
                {
                    if (kickEdit)
                    {
                        float value = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpStart;
                        value = NextStep(value, 0.125f);
                        SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, value);
                    } else {
                        float value = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).Start;
                        value = NextStep(value, 0.125f);
                        SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, value);
                    }
                    

                    LastLeftAutomationAdjusted = DateTime.Now;
                    larbit = true;
                    
                }

                // Same stepping as the left side, applied to End or AmpEnd of the last selected
                // cell.
                if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.RightStick, Key = Keys.E }))
                {
                    if (kickEdit)
                    {
                        float value = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpEnd;
                        value = NextStep(value, 0.125f);
                        SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, value);
                    } else
                    {
                        float value = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).End;
                        value = NextStep(value, 0.125f);
                        SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, value);
                    }
                    

                    LastRightAutomationAdjusted = DateTime.Now;
                    larbit = true;
                }

                // After any edit, the selection is rebuilt as a straight ramp between the first
                // cell's start and the last cell's end. This only happens when both of those cells
                // resolve to a block.
                if (larbit && GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong) != null && GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong) != null)
                {
                    var startMix = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).Start;
                    var endMix = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).End;

                    var ampStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpStart;
                    var ampEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpEnd;

                    // Number of cells in the selection; the end position is exclusive.
                    var range = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;

                    for (int i = 0; i < range; i++)
                    {
                        var cx = i + AutomationSelectStart.VirtualizedX;

                        // Each cell spans its own slice of the ramp. For 4 cells going from Start
                        // 0 to End 1, cell i gets Start i/4 and End (i+1)/4, giving 0-0.25,
                        // 0.25-0.5, 0.5-0.75 and 0.75-1. The outer values stay as they were, while
                        // the inner Start and End values are overwritten.
                        var startDepth = (float)i / range;
                        var endDepth = (float)(i + 1) / range;

                        var startMixD = MathHelper.Lerp(startMix, endMix, startDepth);
                        var endMixD = MathHelper.Lerp(startMix, endMix, endDepth);

                        var ampStartMixD = MathHelper.Lerp(ampStart, ampEnd, startDepth);
                        var ampEndMixD = MathHelper.Lerp(ampStart, ampEnd, endDepth);

                        SetVirtualizedAutomationStart(cx, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, startMixD);
                        SetVirtualizedAutomationEnd(cx, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, endMixD);

                        SetVirtualizedAutomationAmpStart(cx, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, ampStartMixD);
                        SetVirtualizedAutomationAmpEnd(cx, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, ampEndMixD);
                    }
                }
                
            }

            return false;
        }

        /// <summary>
        /// Returns the first multiple of stepSize, built by repeated addition up to 1, that is
        /// greater than input. Otherwise it returns 0. With step 0.125, 0.3 gives 0.375 and 0.375
        /// gives 0.5. An input of 1 or more falls through every step and gives 0.
        /// </summary>
        public float NextStep(float input, float stepSize)
        {
            for(var r = stepSize;r <= 1;r += stepSize)
            {
                if(input < r)
                {
                    return r;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the automation cell for a virtualized column, row and lane index, or null if no
        /// block exists there. Callers use the null result to decide whether interpolation can run.
        /// </summary>
        public SongData.AutomationDataClass GetVirtualizedAutomation(int virtualisedX, int y, int automation, SongData song)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return null;
            var system = block.AutomationSystem[automation];
            // Each block holds four cells, so the cell index is the column modulo 4.
            var cx = virtualisedX % 4;
            // An empty cell array is replaced with the default one from a fresh AutomationSystem
            // for this lane, so the lookup below has something to return.
            if (system.Automation.Length == 0)
            {
                system.Automation = new SongData.AutomationSystem(automation).Automation;
            }
            // An index past the end of a shorter array is clamped to its last entry.
            if (cx > system.Automation.Length - 1)
            {
                cx = system.Automation.Length - 1;
            }
            // Any failed index, such as the negative remainder C# gives for a negative column,
            // returns a new zero cell. That cell is not stored in the block, so writes to it do
            // not reach the song.
            try
            {
                var data = system.Automation[cx];
                return data;
            } catch
            {
                return new SongData.AutomationDataClass(0, 0);
            }
            
        }

        /// <summary>
        /// The four Set helpers find the cell the same way as GetVirtualizedAutomation, using the
        /// column modulo 4, and overwrite one field. They return silently when there is no block,
        /// and they expect the lane to already hold an entry at that index.
        /// </summary>
        public void SetVirtualizedAutomationStart(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.Start = value;
            // Every write clears VertexValid on the lane and sets IsDirty on the block. Code that
            // draws or saves the lane checks these flags.
            system.VertexValid = false;
            block.IsDirty = true;
        }

        public void SetVirtualizedAutomationEnd(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.End = value;
            system.VertexValid = false;
            block.IsDirty = true;
        }

        public void SetVirtualizedAutomationAmpStart(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.AmpStart = value;
            system.VertexValid = false;
            block.IsDirty = true;
        }

        public void SetVirtualizedAutomationAmpEnd(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.AmpEnd = value;
            system.VertexValid = false;
            block.IsDirty = true;
        }

        /// <summary>
        /// The Add helpers add a delta, such as a stick value, to one field and clamp the result to
        /// 0..1. They share the block lookup and flagging steps used by the Set helpers.
        /// </summary>
        public void AddVirtualizedAutomationStart(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.Start += value;
            // For example, a Start of 0.9 plus 0.2 is clamped to 1, and 0.1 minus 0.3 is clamped
            // to 0.
            if(data.Start > 1)
            {
                data.Start = 1;
            }
            if(data.Start < 0)
            {
                data.Start = 0;
            }
            system.VertexValid = false;
            block.IsDirty = true;
        }

        public void AddVirtualizedAutomationAmpStart(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.AmpStart += value;
            if (data.AmpStart > 1)
            {
                data.AmpStart = 1;
            }
            if(data.AmpStart < 0)
            {
                data.AmpStart = 0;
            }
            system.VertexValid = false;
            block.IsDirty = true;
        }

        public void AddVirtualizedAutomationEnd(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.End += value;
            if (data.End > 1)
            {
                data.End = 1;
            }
            if(data.End < 0)
            {
                data.End = 0;
            }
            system.VertexValid = false;
            block.IsDirty = true;
        }

        public void AddVirtualizedAutomationAmpEnd(int virtualisedX, int y, int automation, SongData song, float value)
        {
            var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
            if (block == null) return;
            var system = block.AutomationSystem[automation];
            var cx = virtualisedX % 4;
            var data = system.Automation[cx];
            data.AmpEnd += value;
            if (data.AmpEnd > 1)
            {
                data.AmpEnd = 1;
            }
            if(data.AmpEnd < 0)
            {
                data.AmpEnd = 0;
            }
            system.VertexValid = false;
            block.IsDirty = true;
        }

        /// <summary>
        /// True only when both ends of the selection are set and their X values differ, so the
        /// selection spans at least one cell.
        /// </summary>
        public bool ShowAutomationSelect
        {
            get => (xAutomationSelectStart != null && xAutomationSelectEnd != null) && !(AutomationSelectStart.VirtualizedX == AutomationSelectEnd.VirtualizedX);
        }

        /// <summary>
        /// The edit cursor packed with its quarter position, used as the anchor and moving end
        /// while a selection is being built.
        /// </summary>
        AutomationPackedPosition CurrentAutomationPos
        {
            get => new AutomationPackedPosition(CursX, CursY, cursXSubPos);
        }

        /// <summary>
        /// Returns null when no start exists. Returns the raw start while no end exists. Otherwise
        /// it returns the smaller of the two X values, with the start row clamped to at least 0.
        /// </summary>
        public AutomationPackedPosition AutomationSelectStart
        {
            get
            {
                if(xAutomationSelectStart == null)
                {
                    return null;
                }
                if(xAutomationSelectEnd == null)
                {
                    return xAutomationSelectStart;
                }

                var xStart = xAutomationSelectStart.VirtualizedX;
                var xEnd = xAutomationSelectEnd.VirtualizedX;

                return new AutomationPackedPosition(Math.Min(xStart, xEnd), Math.Max(xAutomationSelectStart.Y, 0));
            }
        }

        /// <summary>
        /// Null unless both ends are set. The X value is the larger of the two and is used as an
        /// exclusive bound. The row comes from the start row in automation-editor mode, and from
        /// the end row otherwise.
        /// </summary>
        public AutomationPackedPosition AutomationSelectEnd
        {
            get
            {
                if(xAutomationSelectEnd == null)
                {
                    return null;
                }
                if(xAutomationSelectStart == null)
                {
                    return null;
                }
                var xStart = xAutomationSelectStart.VirtualizedX;
                var xEnd = xAutomationSelectEnd.VirtualizedX;

                return new AutomationPackedPosition(Math.Max(xStart, xEnd), Mode == SequencerMode.AutomationEditor ? xAutomationSelectStart.Y : xAutomationSelectEnd.Y);
            }
        }

        /// <summary>
        /// Assigns a trick type to every cell in the selection on the start row, then records an
        /// undo step once all cells are done.
        /// </summary>
        private void SetTrick(SelbevexCoreGame game, int trick)
        {
            System.Diagnostics.Debug.WriteLine(AutomationSelectStart.VirtualizedX);
            var sizeOfTrick = 2;
            var positionOfTrick = 0;
            // Cells that had a trick speed of 0 get speed 2 and a position that alternates 0, 256,
            // 0, and so on. The position advances for every cell that has a block, even when the
            // speed was already set.
            var gapInTricks = 256;

            for (int i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
            {
                var block = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStart.Y);
                // Columns without a block are skipped and do not advance the trick position.
                if (block == null) continue;
                block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Type = (short)trick;
                block.IsDirty = true;

                if (block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed == 0)
                {
                    block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (short)positionOfTrick;
                    block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = (short)sizeOfTrick;
                }

                // A cell with both amps at 0 is given 0.25 for each.
                if (block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpStart == 0 && block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpEnd == 0)
                {
                    block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpStart = 0.25f;
                    block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpEnd = 0.25f;
                }

                block.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
                positionOfTrick += gapInTricks;
                if (positionOfTrick >= 512) positionOfTrick = 0;

            }
            StoreUndo(game);
        }

        /// <summary>
        /// Builds a context menu at the cursor that offers copy, paste and clear for the selection,
        /// plus trick, trick speed and nudge submenus, and adds it to the screen manager.
        /// </summary>
        private void OpenAutomationCopyMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            ContextMenu menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel()
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
                {
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Copy Automation",
                        Action = delegate()
                        {
                            CopyAutomationArea(game);
                        },
                        CloseOnAction = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Paste Automation",
                        Action = delegate()
                        {
                            PasteAutomationArea(game);
                        },
                        CloseOnAction = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Clear Automation",
                        Action = delegate()
                        {
                            ClearAutomationArea(game);
                        },
                        CloseOnAction = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Select Trick",
                        Action = delegate()
                        {
                            OpenTrickMenu(game, inputState);
                        },
                        CloseOnAction = true,
                        GoesToFurtherMenu = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Select Trick Speed",
                        Action = delegate()
                        {
                            OpenSetFilterSpeed(game, inputState);
                        },
                        CloseOnAction = true,
                        GoesToFurtherMenu = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Nudge Trick Left",
                        Action = delegate()
                        {
                            // The third argument is true for a nudge to the left and false for a
                            // nudge to the right.
                            OpenTrickShiftSpeed(game, inputState, true);
                        },
                        CloseOnAction = true,
                        GoesToFurtherMenu = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Nudge Trick Right",
                        Action = delegate()
                        {
                            OpenTrickShiftSpeed(game, inputState, false);
                        },
                        CloseOnAction = true,
                        GoesToFurtherMenu = true,
                    },
                }

            });

            ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Fills AutomationCopyBuffer with one entry per selected cell on the start row, going left
        /// to right. It does nothing unless both ends of the selection exist.
        /// </summary>
        public void CopyAutomationArea(SelbevexCoreGame game)
        {
            if (AutomationSelectStart == null || AutomationSelectEnd == null) return;
            var trackLength = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;

            // A fresh buffer is allocated on each copy, replacing the previous contents.
            AutomationCopyBuffer = new SongData.AutomationDataClass[trackLength];

            int index = 0;

            for(var i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
            {
                var block = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStart.Y);

                // Reads the cell at the column modulo 4 in the current lane; each column in the
                // range is expected to have a block.
                var data = block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4];

                // Each entry is a new cell with its own new TrickSystem, built from the source,
                // rather than a reference to the cell in the song.
                AutomationCopyBuffer[index] = new SongData.AutomationDataClass(data.Start, data.End)
                {
                    AmpStart = data.AmpStart,
                    AmpEnd = data.AmpEnd,
                    TrickSystem = new SongData.TrickSystem(data.TrickSystem)
                };

                index++;

            }
        }


    }
}
