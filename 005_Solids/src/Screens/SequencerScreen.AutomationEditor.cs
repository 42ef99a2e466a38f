/*
 * Handles the sequencer's automation editor. Each call to UpdateInputAutomation reads keyboard,
 * mouse and gamepad state, moves the cursor and scroll, builds a column selection from a held
 * button, and edits the four automation values (Start, End, AmpStart, AmpEnd) at the selection's
 * first and last columns. After any edit while a selection is shown, every column between those
 * two is rewritten by linear interpolation, so the curve runs straight from the first value to the
 * last. Columns are addressed by a virtualized X that the Get, Set and Add helpers split into a
 * block from SongData.SafeGetBlockVirtualizedX and a slot virtualisedX % 4 inside it. The raw
 * selection lives in xAutomationSelectStart and xAutomationSelectEnd, which AutomationSelectStart
 * and AutomationSelectEnd reorder into a lower start and an exclusive end that copy, trick and
 * smoothing code all walk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using static selbevex.SongData;
using Debug = System.Diagnostics.Debug;
using Math = System.Math;

namespace selbevex.Screens
{
   public partial class SequencerScreen : IInputableScreen
   {
      /// <summary>
      /// Runs once per update while this editor takes input. It returns false on every path,
      /// including the early returns after a clipboard shortcut.
      /// </summary>
      public bool UpdateInputAutomation(Microsoft.Xna.Framework.GameTime gameTime, SelbevexCoreGame game,
                                        StateAwareInputState inputState)
      {
         bool changedAutomation = false;
         // Playback and quarter-position cursor input are handled first, even on frames that end
         // early at a clipboard shortcut.
         HandlePlayBack(gameTime, game, inputState);
         UpdateInputQuarterCursorPos(game, inputState);

         // Kept in a screen field rather than a local, so the value stays available after this
         // call.
         mousePos = inputState.CurrentState.MouseStatePosition;

         // Width of the channel header in pixels at the current zoom. The editing grid starts to
         // its right, so mouse X is measured from here.
         float trackHeaderOffsetX = channelHeaderWidth * limitedVerticalZoom;

         if (inputState.IsKeyboardKeyDown(Keys.LeftControl))
         {
            // Cut copies before clearing, because clearing first would leave nothing to copy. Each
            // clipboard shortcut ends this frame's input handling early.
            if (inputState.IsKeyboardKeyJustPressed(Keys.X))
            {
               CopyAutomationArea(game);
               ClearAutomationArea(game);
               return false;
            }

            if (inputState.IsKeyboardKeyJustPressed(Keys.C))
            {
               CopyAutomationArea(game);
               return false;
            }

            if (inputState.IsKeyboardKeyJustPressed(Keys.V))
            {
               PasteAutomationArea(game);
               return false;
            }
         }
         // Grid handling applies only when the mouse is past the channel header, below the top
         // header, and not over either automation slider.
         if (mousePos.X > trackHeaderOffsetX && mousePos.Y > headerSize
                                             && !hoveringLeftAutomation
                                             && !hoveringRightAutomation)
         {
            // Drag mode starts on the frame the left button goes down and ends on the first frame
            // it is up. While it is on, the slider branch below is skipped, so a drag that crosses
            // a slider does not edit values.
            if(inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse)
               && !dragAreaMode)
            {
               dragAreaMode = true;
               Debug.WriteLine("drag mode started");
            }
            if(!inputState.IsMouseButtonDown(MouseButtons.LeftMouse)
               && dragAreaMode )
            {
               dragAreaMode = false;
               Debug.WriteLine("drag mode ended");
            }


            // Mouse position relative to the grid's top-left corner.
            Vector2 pos       = mousePos - new Vector2(trackHeaderOffsetX, headerSize);
            float   trackSize = channelHeight * VerticalZoom;
            // Four quarter positions per column; sliceSize is the column width in pixels at the
            // current horizontal zoom.
            var     subs      = 4;
            float   sliceSize = sliceWidth * HorizontalZoom;
            
            
            // Column under the mouse. With a slice 40 pixels wide and pos.X of 130, Floor(130 /
            // 40) = 3, and the horizontal scroll offset is then added.
            var newmouseCursX = (int)Math.Floor(pos.X / sliceSize);
            MouseCursX = newmouseCursX + XScrollOffset;
            
            // Quarter within the column. For pos.X 130 and slice 40: 130 % 40 = 10, 10 / 40 =
            // 0.25, and 0.25 * 4 floors to 1. Inside the grid MouseCursXSub therefore ranges from
            // 0 to 3.
            var mod = pos.X % sliceSize;
            var amt = mod / sliceSize;
            var subtype = amt * subs;
            var res = Math.Floor(subtype);
            MouseCursXSub = (int)res;

            // Either mouse button latches the click flags and stores the current quarter in
            // cursXSubPos, which CurrentAutomationPos packs into selection positions.
            if ((inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || (inputState.IsMouseButtonDown(MouseButtons.RightMouse))) && !hoveringLeftAutomation && !hoveringRightAutomation)
            {
               yposFromAClick = true;
               xposFromAClick = true;
               cursXSubPos = MouseCursXSub;
            }
         }
         else
         {
            // -1 marks the mouse as outside the grid.
            MouseCursX = -1;
         }

         // The mouse cursor is drawn only while the input state reports mouse activity.
         drawMouseCursor = inputState.MouseActive;

         // Scrolling moves the view and the cursor together, so the cursor keeps its place on
         // screen.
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

         // Scroll offsets never go below zero. The cursor moved with them is not clamped here.
         if (XScrollOffset < 0) XScrollOffset = 0;

         if (YScrollOffset < 0) YScrollOffset = 0;


         // Mixer input is handled every frame, before the automation shortcuts.
         UpdateMixerInput(game, inputState);

         // P opens the filter speed dialog whether or not a selection exists. The R shortcut
         // further down needs one.
         if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.P}))
         {
            OpenSetFilterSpeed(game, inputState);
         }
         
         // Function keys choose which automation system of each block is edited: F9 gives 0, F10
         // gives 2, F11 gives 1 and F12 gives 3. The index goes straight into
         // block.AutomationSystem.
         if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.F9}))
         {
            CurrentAutomationEdit = 0;
         }
         if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.F12}))
         {
            CurrentAutomationEdit = 3;
         }
         if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.F11}))
         {
            CurrentAutomationEdit = 1;
         }
         if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.F10}))
         {
            CurrentAutomationEdit = 2;
         }

         // Slider editing is skipped during a grid drag, so a selection drag that passes over a
         // slider does not change values.
         if ((hoveringLeftAutomation || hoveringRightAutomation) && !dragAreaMode)
         {
            if (hoveringLeftAutomation)
            {
               var localMousePos = inputState.CurrentState.MouseStatePosition
                                   - new Vector2(leftAutomationSliderRect.X,
                                                 leftAutomationSliderRect.Y);

               // Maps the vertical slider position to 0..1, with the top at 1. On a 200-pixel
               // slider, a mouse 50 pixels below its top gives 1 - 0.25 = 0.75. Positions outside
               // the rectangle clamp to 0 or 1.
               var progress = 1f - localMousePos.Y / leftAutomationSliderRect.Height;
               if (progress < 0)
               {
                  progress = 0;
               }
               if (progress > 1)
               {
                  progress = 1;
               }

               // Left button sets the Start value of the selection's first column. Both buttons
               // record the time of the last left-slider change.
               if (inputState.IsComboButtonDown(new ComboInput()
                                                {
                                                   MouseButton = MouseButtons.LeftMouse,
                                                }))
               {
                  // Writes the slider value straight to the first column. When a selection is
                  // shown, the smoothing pass then spreads it across the range.
                  SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX,
                                                AutomationSelectStartChannel,
                                                CurrentAutomationEdit,
                                                game.MasterSong,
                                                progress);
                  changedAutomation      = true;
                  editAmpWithMouseModeLeft = true;
                  LastLeftAutomationAdjusted    = DateTime.Now;
               }

               if (inputState.IsComboButtonDown(new ComboInput()
                                                {
                                                   MouseButton = MouseButtons.RightMouse,
                                                }))
               {
                  // Right mouse on the left slider sets amplitude (AmpStart) instead of the value.
                  SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX,
                                                   AutomationSelectStartChannel,
                                                   CurrentAutomationEdit,
                                                   game.MasterSong,
                                                   progress);
                  changedAutomation = true;
                  editAmpWithMouseModeLeft = true;
                  LastLeftAutomationAdjusted    = DateTime.Now;
               }

               // Releasing both buttons ends the left slider's mouse edit mode.
               if (!inputState.IsComboButtonDown(new ComboInput
                                                 {
                                                    MouseButton = MouseButtons.RightMouse
                                                 }) &&
                   !inputState.IsComboButtonDown(new ComboInput
                                                 {
                                                    MouseButton = MouseButtons.LeftMouse
                                                 }))
               {
                  editAmpWithMouseModeLeft = false;
               }
            }

            if (hoveringRightAutomation)
            {
               var localMousePos = inputState.CurrentState.MouseStatePosition
                                   - new Vector2(rightAutomationSliderRect.X,
                                                 rightAutomationSliderRect.Y);

               // Same 0..1 mapping as the left slider, with the top at 1.
               var progress = 1f - localMousePos.Y / rightAutomationSliderRect.Height;
               if (progress < 0)
               {
                  progress = 0;
               }
               if (progress > 1)
               {
                  progress = 1;
               }

               if (inputState.IsComboButtonDown(new ComboInput()
                                                {
                                                   MouseButton = MouseButtons.LeftMouse,
                                                }))
               {
                  // The right slider edits the last column inside the selection, one before the
                  // exclusive end. If that index would be negative, nothing is written and no
                  // change is flagged.
                  if (AutomationSelectEnd.VirtualizedX - 1 < 0) { }
                  else
                  {
                     SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1,
                                                 AutomationSelectStartChannel,
                                                 CurrentAutomationEdit,
                                                 game.MasterSong,
                                                 progress);
                     changedAutomation = true;
                     editAmpWithMouseModeRight = true;
                     LastRightAutomationAdjusted    = DateTime.Now;
                  }
               }

               if (inputState.IsComboButtonDown(new ComboInput()
                                                {
                                                   MouseButton = MouseButtons.RightMouse,
                                                }))
               {
                  if (AutomationSelectEnd.VirtualizedX - 1 < 0) { }
                  else
                  {
                     SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1,
                                                    AutomationSelectStartChannel,
                                                    CurrentAutomationEdit,
                                                    game.MasterSong,
                                                    progress);
                     changedAutomation = true;
                     editAmpWithMouseModeRight = true;
                     LastRightAutomationAdjusted    = DateTime.Now;
                  }
               }

               // Releasing both buttons ends the right slider's mouse edit mode.
               if (!inputState.IsComboButtonDown(new ComboInput
                                                 {
                                                    MouseButton = MouseButtons.RightMouse
                                                 }) &&
                   !inputState.IsComboButtonDown(new ComboInput
                                                 {
                                                    MouseButton = MouseButtons.LeftMouse
                                                 }))
               {
                  editAmpWithMouseModeRight = false;
               }
            }
         }
         else
         {
            // Selection by holding. The press records the cursor position and resets the hold
            // counter, but nothing is committed yet.
            if (inputState.IsComboButtonJustPressed(new ComboInput()
                                                    {
                                                       GamePadButton = Buttons.A,
                                                       Key           = Keys.LeftShift,
                                                       MouseButton   = MouseButtons.LeftMouse,
                                                    }))
            {
               
               // Recorded now, and committed only once the button has been held long enough.
               initialAutomationSelectStart = CurrentAutomationPos;
               automationSelectHold      = 0;
            }

            if (inputState.IsComboButtonDown(new ComboInput()
                                             {
                                                GamePadButton = Buttons.A,
                                                Key           = Keys.LeftShift,
                                                MouseButton   = MouseButtons.LeftMouse
                                             }))
            {
               // Counts update calls while the combo is held. On the 30th, the recorded press
               // position becomes the selection start. From the 31st on, the end follows the
               // cursor each call. A hold shorter than 30 calls leaves the selection as it was.
               automationSelectHold++;

               if (automationSelectHold == 30)
               {
                  // The start is the position from when the button went down, not the current
                  // cursor, so moving during the hold does not shift it.
                  xAutomationSelectStart = initialAutomationSelectStart;
               }

               if (automationSelectHold > 30)
               {
                  xAutomationSelectEnd = CurrentAutomationPos;
               }
            }
            else
            {
               // Vertical cursor input is handled only when the select combo is not held.
               UpdateInputYCursorPos(game, inputState);
            }
         }

         // Everything below needs a selection that spans at least one column.
         if (ShowAutomationSelect)
         {
            // Right mouse, Enter or gamepad Y opens the copy, paste and trick menu. This is
            // skipped when the mouse is over a slider, where right mouse edits amplitude instead.
            if (inputState.IsComboButtonJustPressed(new ComboInput
                                                    {
                                                       GamePadButton = Buttons.Y,
                                                       Key           = Keys.Enter,
                                                       MouseButton   = MouseButtons.RightMouse,

                                                    })
                && !hoveringLeftAutomation
                && !hoveringRightAutomation)
            {
               OpenAutomationCopyMenu(game, inputState);
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput
                                                    {
                                                       GamePadButton = Buttons.X,
                                                       Key           = Keys.T,
                                                    }))
            {
               OpenTrickMenu(game, inputState);
            }

            // Holding left trigger or left Alt switches the stick and step controls below from
            // Start/End to AmpStart/AmpEnd. R opens the filter speed dialog only while this
            // modifier is not held.
            bool adjustAmp = inputState.IsComboButtonDown(new ComboInput
                                                          {
                                                             GamePadButton = Buttons.LeftTrigger,
                                                             Key           = Keys.LeftAlt,
                                                          });
            if (!adjustAmp)
            {
               if (inputState.IsComboButtonJustPressed(new ComboInput
                                                       {
                                                          GamePadButton = Buttons.B,
                                                          Key           = Keys.R,
                                                       }))
               {
                  OpenSetFilterSpeed(game, inputState);
               }
            }

            // Left stick movement beyond a 0.1 dead zone nudges the first column by the ramped
            // stick amount, every update the stick stays out. The Add helpers clamp the result to
            // 0..1.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) > 0.1f)
            {
               if (adjustAmp)
               {
                  // With the amplitude modifier held the stick changes AmpStart; otherwise it
                  // changes Start.
                  AddVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX,
                                                   AutomationSelectStartChannel,
                                                   CurrentAutomationEdit,
                                                   game.MasterSong,
                                                   GamePadHelper.RampedStick(inputState.CurrentState.GamePadState,
                                                                             GamePadHelper.ThumbStick.Left));
               }
               else
               {
                  AddVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX,
                                                AutomationSelectStartChannel,
                                                CurrentAutomationEdit,
                                                game.MasterSong,
                                                GamePadHelper.RampedStick(inputState.CurrentState.GamePadState,
                                                                          GamePadHelper.ThumbStick.Left));
               }
               LastLeftAutomationAdjusted = DateTime.Now;
               changedAutomation     = true;
            }

            // Right stick does the same for the last column inside the selection, at the exclusive
            // end minus one.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
            {
               if (adjustAmp)
               {
                  // Targets the last column inside the range, on the lane at the selection start's
                  // row.
                  AddVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1,
                                                 game.MasterSong.LaneHolders[AutomationSelectStart.Y].Channel,
                                                 CurrentAutomationEdit,
                                                 game.MasterSong,
                                                 GamePadHelper.RampedStick(inputState.CurrentState.GamePadState,
                                                                           GamePadHelper.ThumbStick.Right));
               }
               else
               {
                  AddVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1,
                                              game.MasterSong.LaneHolders[AutomationSelectStart.Y].Channel,
                                              CurrentAutomationEdit,
                                              game.MasterSong,
                                              GamePadHelper.RampedStick(inputState.CurrentState.GamePadState,
                                                                        GamePadHelper.ThumbStick.Right));
               }
               LastRightAutomationAdjusted = DateTime.Now;
               changedAutomation      = true;
            }
            
            // Q or a left-stick click steps the first column's value up to the next multiple of
            // 0.125.
            if (inputState.IsComboButtonJustPressed(new ComboInput
                                                    {
                                                       GamePadButton = Buttons.LeftStick,
                                                       Key           = Keys.Q,
                                                    }))
            {
               if (adjustAmp)
               {
                  // Reads the current value, raises it to the next eighth and writes it back.
                  // Repeated presses climb 0.125 at a time and wrap to 0 after 1.
                  float AmpStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX,
                                                            game.MasterSong.LaneHolders[AutomationSelectStart.Y]
                                                                .Channel,
                                                            CurrentAutomationEdit,
                                                            game.MasterSong).AmpStart;
                  AmpStart = NextStep(AmpStart, 0.125f);
                  SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX,
                                                   game.MasterSong.LaneHolders[AutomationSelectStart.Y].Channel,
                                                   CurrentAutomationEdit,
                                                   game.MasterSong,
                                                   AmpStart);
               }
               else
               {
                  float Start = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX,
                                                         game.MasterSong.LaneHolders[AutomationSelectStart.Y]
                                                             .Channel,
                                                         CurrentAutomationEdit,
                                                         game.MasterSong).Start;
                  Start = NextStep(Start, 0.125f);
                  SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX,
                                                game.MasterSong.LaneHolders[AutomationSelectStart.Y].Channel,
                                                CurrentAutomationEdit,
                                                game.MasterSong,
                                                Start);
               }
               LastLeftAutomationAdjusted = DateTime.Now;
               changedAutomation = true;
            }

            // E or a right-stick click steps the last inside column's End or AmpEnd the same way.
            if (inputState.IsComboButtonJustPressed(new ComboInput
                                                    {
                                                       GamePadButton = Buttons.RightStick,
                                                       Key           = Keys.E,
                                                    }))
            {
               if (adjustAmp)
               {
                  float AmpEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1,
                                                          game.MasterSong.LaneHolders[AutomationSelectStart.Y]
                                                              .Channel,
                                                          CurrentAutomationEdit,
                                                          game.MasterSong).AmpEnd;
                  AmpEnd = NextStep(AmpEnd, 0.125f);
                  SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1,
                                                 game.MasterSong.LaneHolders[AutomationSelectStart.Y]
                                                     .Channel,
                                                 CurrentAutomationEdit,
                                                 game.MasterSong,
                                                 AmpEnd);
               }
               else
               {
                  float End = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1,
                                                       game.MasterSong.LaneHolders[AutomationSelectStart.Y]
                                                           .Channel,
                                                       CurrentAutomationEdit,
                                                       game.MasterSong).End;
                  End = NextStep(End, 0.125f);
                  SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1,
                                              game.MasterSong.LaneHolders[AutomationSelectStart.Y]
                                                  .Channel,
                                              CurrentAutomationEdit,
                                              game.MasterSong,
                                              End);
               }
               LastRightAutomationAdjusted = DateTime.Now;
               changedAutomation = true;
            }

            // Smoothing pass. Mouse slider edits set changedAutomation too, but they are only
            // spread across the range here, inside the selection branch.
            if (changedAutomation)
            {
               // Endpoints are read once before any rewrite: Start and AmpStart from the first
               // column, End and AmpEnd from the last column inside the range.
               float startValue = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX,
                                                           AutomationSelectStartChannel,
                                                           CurrentAutomationEdit,
                                                           game.MasterSong).Start;
               float endValue = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1,
                                                         AutomationSelectStartChannel,
                                                         CurrentAutomationEdit,
                                                         game.MasterSong).End;

               float ampStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX,
                                                         AutomationSelectStartChannel,
                                                         CurrentAutomationEdit,
                                                         game.MasterSong).AmpStart;
               float ampEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1,
                                                       AutomationSelectStartChannel,
                                                       CurrentAutomationEdit,
                                                       game.MasterSong).AmpEnd;
               //smooth
               for (int indexx = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX, i = 0; i < indexx; i++)
               {
                  // Each column gets a straight segment from fraction i/n to (i+1)/n, so
                  // neighbouring columns meet exactly. For n = 4 with startValue 0 and endValue 1,
                  // the columns run 0 to 0.25, 0.25 to 0.5, 0.5 to 0.75 and 0.75 to 1. Column 0
                  // keeps startValue and the last column keeps endValue.
                  int index = i + AutomationSelectStart.VirtualizedX;

                  // a and b are the fractions at the column's left and right edges.
                  float a = (float)i / (float)indexx;
                  float b = (float)(i + 1) / (float)indexx;

                  // MathHelper.Lerp(x, y, t) returns x + (y - x) * t, so t of 0 gives x and t of 1
                  // gives y.
                  float newStart  = MathHelper.Lerp(startValue, endValue, a);
                  float newEnd    = MathHelper.Lerp(startValue, endValue, b);
                  float ampNewStart  = MathHelper.Lerp(ampStart, ampEnd, a);
                  float ampNewEnd    = MathHelper.Lerp(ampStart, ampEnd, b);

                  SetVirtualizedAutomationStart(index, AutomationSelectStartChannel, CurrentAutomationEdit,
                                                game.MasterSong, newStart);
                  SetVirtualizedAutomationEnd(index, AutomationSelectStartChannel, CurrentAutomationEdit,
                                              game.MasterSong, newEnd);
                  SetVirtualizedAutomationAmpStart(index, AutomationSelectStartChannel, CurrentAutomationEdit,
                                                   game.MasterSong, ampNewStart);
                  SetVirtualizedAutomationAmpEnd(index, AutomationSelectStartChannel, CurrentAutomationEdit,
                                                 game.MasterSong, ampNewEnd);
               }
            }
         }

         return false;
      }

      /// <summary>
      ///    for the automation tools
      /// </summary>
      private SongData.Channel AutomationSelectStartChannel =>
         SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[
                           AutomationSelectStart.Y]
                        .Channel;

      /// <summary>
      /// Returns the smallest multiple of stepSize that is above input and at most 1, or 0 when no
      /// such step exists. With stepSize 0.125: input 0.3 gives 0.375, 0.875 gives 1, 1 gives 0,
      /// and any negative input gives 0.125. Repeated calls cycle 0, 0.125, ..., 1, 0. A step of
      /// 0.125 is exact in binary, so the running sum reaches 1 exactly.
      /// </summary>
      public float NextStep(float input, float stepSize)
      {
         for (var i = stepSize; i <= 1; i += stepSize)
         {
            if (input < i)
            {
               return i;
            }
         }

         // Input at or above the last step wraps to 0.
         return 0;
      }

      /// <summary>
      /// returns the automation (single only)
      /// </summary>
      public SongData.AutomationDataClass GetVirtualizedAutomation(int virtualisedX,
                                                                   SongData.   Channel y,
                                                                   int         automation,
                                                                   SongData    song)
      {
         // Returns null when no block exists for this column on channel y. A caller that reads a
         // field straight off the result therefore needs the block to exist.
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block == null)
            return null;

         // automation selects one of the block's automation systems, the index
         // CurrentAutomationEdit holds.
         var automationSys = block.AutomationSystem[automation];
         // Each block holds four columns, so the slot is the remainder: column 13 is slot 1 of its
         // block.
         var xblockId      = virtualisedX % 4;

         // An empty entry array is replaced with the default array from a new AutomationSystem of
         // the same index. That array is stored on the system, so later Set calls on this column
         // write into it.
         if (automationSys.Automation.Length == 0)
         {
            automationSys.Automation = new SongData.AutomationSystem(automation).Automation;
         }

         // If the array has fewer entries than the slot needs, the slot is clamped to its last
         // entry.
         if (xblockId > automationSys.Automation.Length - 1)
         {
            xblockId = automationSys.Automation.Length - 1;
         }

         // Any exception while indexing, such as from a negative remainder for a negative column,
         // yields a new zeroed entry. That entry is not stored in the block.
         try
         {
            SongData.AutomationDataClass output = automationSys.Automation[xblockId];
            return output;
         }
         catch
         {
            return new SongData.AutomationDataClass(0, 0);
         }
      }
      /// <summary>
      /// Writes the Start value of one column's entry in the given automation system. It does
      /// nothing when the block is missing. Unlike GetVirtualizedAutomation, it neither fills an
      /// empty array nor clamps the slot, and it does not clamp the value.
      /// </summary>
      public void SetVirtualizedAutomationStart(int         virtualisedX, SongData.Channel y,
                                                int         automation,   SongData    song,
                                                float       value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            // virtualisedX % 4 picks the entry within the block, the same slot rule
            // GetVirtualizedAutomation uses before its clamping.
            var blockData     = automationSys.Automation[xblockId];
            blockData.Start    = value;
            // Every Set and Add helper ends by flagging the automation system's vertex data as
            // invalid and the block as dirty.
            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }

      /// <summary>
      /// Same lookup as SetVirtualizedAutomationStart, but writes End, the value at the column's
      /// right edge in the smoothing pass.
      /// </summary>
      public void SetVirtualizedAutomationEnd(int         virtualisedX, SongData.Channel y,
                                              int         automation,   SongData    song,
                                              float       value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.End              = value;
            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }
      /// <summary>
      /// Writes AmpStart of one column, the amplitude counterpart of Start. It uses the same
      /// lookup, does nothing on a missing block, and applies the same dirty marking.
      /// </summary>
      public void SetVirtualizedAutomationAmpStart(int         virtualisedX, SongData.Channel y,
                                                   int         automation,   SongData    song,
                                                   float       value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.AmpStart         = value;
            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }

      /// <summary>
      /// Writes AmpEnd of one column, with the same lookup, the same no-op on a missing block, and
      /// the same dirty marking.
      /// </summary>
      public void SetVirtualizedAutomationAmpEnd(int         virtualisedX, SongData.Channel y,
                                                 int         automation,   SongData    song,
                                                 float       value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.AmpEnd           = value;
            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }

      /// <summary>
      /// Adds a signed delta to Start and clamps the result to 0..1: 0.9 plus 0.2 gives 1, and 0.1
      /// minus 0.3 gives 0. The stick handler passes the ramped stick value here on each update
      /// while the stick is pushed.
      /// </summary>
      public void AddVirtualizedAutomationStart(int virtualisedX, SongData.Channel y, int automation,
                                                SongData song, float value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.Start += value;
            if (blockData.Start > 1)
            {
               blockData.Start = 1;
            }

            if (blockData.Start < 0)
            {
               blockData.Start = 0;
            }

            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }

      /// <summary>
      /// AmpStart counterpart of AddVirtualizedAutomationStart, clamped to 0..1 the same way.
      /// </summary>
      public void AddVirtualizedAutomationAmpStart(int virtualisedX, SongData.Channel y, int automation,
                                                   SongData song, float value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.AmpStart += value;
            if (blockData.AmpStart > 1)
            {
               blockData.AmpStart = 1;
            }

            if (blockData.AmpStart < 0)
            {
               blockData.AmpStart = 0;
            }

            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }


      /// <summary>
      /// Adds a delta to End and clamps it to 0..1. The right stick calls it for the last column
      /// inside the selection.
      /// </summary>
      public void AddVirtualizedAutomationEnd(int virtualisedX, SongData.Channel y, int automation,
                                              SongData song, float value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.End += value;
            if (blockData.End > 1)
            {
               blockData.End = 1;
            }

            if (blockData.End < 0)
            {
               blockData.End = 0;
            }

            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }

      /// <summary>
      /// Adds a delta to AmpEnd and clamps it to 0..1.
      /// </summary>
      public void AddVirtualizedAutomationAmpEnd(int virtualisedX, SongData.Channel y, int automation,
                                                 SongData song, float value)
      {
         var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);
         if (block != null)
         {
            var automationSys = block.AutomationSystem[automation];
            var xblockId      = virtualisedX % 4;
            var blockData     = automationSys.Automation[xblockId];
            blockData.AmpEnd += value;
            if (blockData.AmpEnd > 1)
            {
               blockData.AmpEnd = 1;
            }

            if (blockData.AmpEnd < 0)
            {
               blockData.AmpEnd = 0;
            }

            automationSys.VertexValid = false;
            block.IsDirty             = true;
         }
      }

      /// <summary>
      /// True only when both raw selection ends are set and sit on different columns, so the
      /// reordered range covers at least one column.
      /// </summary>
      public bool ShowAutomationSelect =>
         xAutomationSelectStart != null && xAutomationSelectEnd != null
                                        && (AutomationSelectStart.VirtualizedX
                                            !=
                                            AutomationSelectEnd.VirtualizedX);

      /// <summary>
      /// Packs the keyboard cursor column and row with the quarter latched from the last mouse
      /// click.
      /// </summary>
      private AutomationPackedPosition CurrentAutomationPos =>
         new AutomationPackedPosition(CursX, CursY, cursXSubPos);

      /// <summary>
      /// Lower end of the selection. With only a start recorded, it returns that position
      /// unchanged. With both ends, it takes the smaller column and the start's row, clamped to at
      /// least 0. Selecting from column 10 back to column 6 gives a start of 6.
      /// </summary>
      public AutomationPackedPosition AutomationSelectStart
      {
         get
         {
            if (xAutomationSelectStart == null)
               return null;
            if (xAutomationSelectEnd == null)
               return xAutomationSelectStart;
            var x = xAutomationSelectStart.VirtualizedX;
            var y = xAutomationSelectEnd.VirtualizedX;
            return new AutomationPackedPosition(Math.Min(x, y), Math.Max(xAutomationSelectStart.Y, 0));
         }
      }

      /// <summary>
      /// Exclusive upper end, the larger column, so the range 6 to 10 covers columns 6, 7, 8 and 9.
      /// It is null unless both ends exist. In automation editor mode the row comes from the start,
      /// which keeps the range on one lane; in other modes it comes from the recorded end.
      /// </summary>
      public AutomationPackedPosition AutomationSelectEnd
      {
         get
         {
            if (xAutomationSelectEnd == null)
               return null;
            if (xAutomationSelectStart == null)
               return null;
            var x = xAutomationSelectStart.VirtualizedX;
            var y = xAutomationSelectEnd.VirtualizedX;
            return new AutomationPackedPosition(Math.Max(x, y),
                                                Mode == SequencerMode.AutomationEditor
                                                   ? xAutomationSelectStart.Y
                                                   : xAutomationSelectEnd.Y);
         }
      }

      /// <summary>
      /// Sets trick type trick on every selected column of the current automation system, then
      /// stores an undo step once after the loop.
      /// </summary>
      private void SetTrick(SelbevexCoreGame game, int trick)
      {
         Debug.WriteLine(AutomationSelectStart.VirtualizedX);
         // Defaults used only for columns whose trick speed is still 0: a speed of 2, and a
         // position that starts at 0 and advances 256 per column.
         var    speed        = 2;
         var    startingPos  = 0;
         var    addSizeEvery = 256;

         for (int i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
         {
            var block = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStartChannel);
            var block2 =
               (int)Math.Floor((float)i / 4);

            // The trick type is overwritten on every selected column, whatever trick it held
            // before.
            block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Type = (short)trick;
            block.IsDirty = true;

            // Existing speed and position are kept. Only a trick with speed 0 receives the
            // defaults.
            if (block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed == 0)
            {
               block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (short)startingPos;
               block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = (short)speed;
            }

            // Columns with both amplitudes at zero get 0.25 at each end. Columns with any nonzero
            // amplitude keep theirs.
            if (block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpStart == 0 &&
                block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpEnd == 0)
            {
               block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpStart = 0.25f;
               block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpEnd   = 0.25f;
            }

            block.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
            // The position counter advances for every column, whether or not it was assigned, and
            // wraps at 512. Successive columns therefore alternate between 0 and 256.
            startingPos = startingPos + addSizeEvery;

            if (!(startingPos < 512))
               startingPos = 0;
         }

         StoreUndo(game);
      }

      /// <summary>
      /// Pushes a context menu at the cursor. It holds copy, paste and clear actions for the
      /// selection, plus entries that open further menus for trick type, trick speed, and nudging
      /// tricks left or right. Every item closes this menu when chosen.
      /// </summary>
      private void OpenAutomationCopyMenu(SelbevexCoreGame game, StateAwareInputState inputState) => ScreenManager.AddScreen(new ContextMenu(
                                                                                                  assets,
                                                                                                  new ContextMenu.ContextMenuModel() {
                                                                                                     Position         = CursorPosition(inputState), ContextMenuItems = new System.Collections.Generic.List<ContextMenu.ContextMenuModel.MenuItem>() {
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text = "Copy Automation",
                                                                                                           Action =
                                                                                                              () =>
                                                                                                                 CopyAutomationArea(game),
                                                                                                           CloseOnAction = true
                                                                                                        },
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text = "Paste Automation",
                                                                                                           Action =
                                                                                                              () =>
                                                                                                                 PasteAutomationArea(game),
                                                                                                           CloseOnAction = true
                                                                                                        },
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text = "Clear Automation",
                                                                                                           Action =
                                                                                                              () =>
                                                                                                                 ClearAutomationArea(game),
                                                                                                           CloseOnAction = true
                                                                                                        },
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text           = "Select Trick", Action = () => OpenTrickMenu(game, inputState),
                                                                                                           CloseOnAction  = true,           GoesToFurtherMenu   = true
                                                                                                        },
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text = "Select Trick Speed",
                                                                                                           Action = () =>
                                                                                                                       OpenSetFilterSpeed(
                                                                                                                          game,
                                                                                                                          inputState),
                                                                                                           CloseOnAction     = true,
                                                                                                           GoesToFurtherMenu = true
                                                                                                        },
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text           = "Nudge Trick Left", Action = () => OpenTrickShiftSpeed(game, inputState, true), CloseOnAction = true,
                                                                                                           GoesToFurtherMenu = true
                                                                                                        },
                                                                                                        new ContextMenu.ContextMenuModel.                             MenuItem() {
                                                                                                           Text           = "Nudge Trick Right", Action = () => OpenTrickShiftSpeed(game, inputState,  false), CloseOnAction = true,
                                                                                                           GoesToFurtherMenu = true
                                                                                                        },
                                                                                                     }
                                                                                                  }));

      /// <summary>
      /// Copies the selected columns of the current automation system into AutomationCopyBuffer,
      /// replacing the previous buffer. Nothing happens without a full selection.
      /// </summary>
      public void CopyAutomationArea(SelbevexCoreGame game)
      {
         if (AutomationSelectStart == null || AutomationSelectEnd == null)
            return;
         // Buffer length is the column count of the half-open range. A start of 6 and an end of 10
         // give 4 entries, with entry 0 taken from column 6.
         int copyFrom = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
         AutomationCopyBuffer = new SongData.AutomationDataClass[copyFrom];

         int newIndex = 0;

         // Reads each column's block on the selection's lane and takes the entry in that column's
         // slot.
         for (int i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
         {
            var block = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStartChannel);

            SongData.AutomationDataClass automationData =
               block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4];

            // Entries are new objects rather than the song's own entries, so the buffer shares no
            // AutomationDataClass instance with the song.
            AutomationCopyBuffer[newIndex] = new SongData.AutomationDataClass(automationData.Start, automationData.End)
            {
               AmpStart = automationData.AmpStart,
               AmpEnd = automationData.AmpEnd,
               TrickSystem = new SongData.TrickSystem(automationData.TrickSystem)
            };
            newIndex++;
         }
      }
   }
}
