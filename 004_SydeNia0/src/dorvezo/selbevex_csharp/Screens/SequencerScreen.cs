/*
 * Drives the sequencer's automation-editing mode on each input update and edits the automation
 * data of game.MasterSong. UpdateInputAutomation maps the mouse onto grid cells, scrolls, picks
 * the lane in CurrentAutomationEdit, builds a selection from a held button, and then edits the
 * selection's two edge values with the side sliders, sticks or step keys, re-spreading the whole
 * range as one straight ramp after any edit. The Get/Set/Add Virtualized helpers each address one
 * element of a block's lane, chosen by virtualised X % 4. The selection properties order the two
 * raw endpoints into a start and an exclusive end, which the copy, clear, paste and trick actions
 * walk column by column.
 */
using dorvezo.Screens;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

using System;
using System.Collections.Generic;
using System.Diagnostics;

using static selbevex.SongData;

namespace dorvezo.Screens
{
	using Rectangle = Microsoft.Xna.Framework.Rectangle;
	public partial class SequencerScreen : IInputableScreen
	{
		/// <summary>
		/// Order matters here: the grid position and cursor are updated first, then scrolling and
		/// lane keys, then slider or selection handling, and last the edits to the selection.
		/// Slider hovering and drag mode are read from fields set elsewhere, so this method only
		/// reacts to their current values.
		/// </summary>
		public bool UpdateInputAutomation(GameTime gameTime, selbevex.Game1 game, StateAwareInputState inputState)
		{ 

			// Set by any edit this update; when it is true at the end, the selection is
			// re-interpolated from its edge values.
			bool anyChanges = false;

			HandlePlayBack(gameTime, game, inputState);
			UpdateInputQuarterCursorPos(game, inputState);

			// Kept in a field so the current mouse position is available outside this method.
			mousePos = inputState.CurrentState.MouseState.Position.ToVector2();

			float channelHeaderWdithWithZoom = channelHeaderWidth * VerticalZoom;

			// Only the grid area (right of the zoomed channel header, below the header row) maps
			// to cells, and not while a side slider is hovered.
			if (mousePos.X > channelHeaderWdithWithZoom && mousePos.Y > headerSize && !hoveringLeftAutomation && !hoveringRightAutomation)
			{
				// Drag mode starts on a left press inside the grid and lasts until the left button
				// is released. While it lasts, the slider branch below is skipped even if the
				// pointer moves over a slider.
				if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && !dragAreaMode)
				{
					dragAreaMode = true;
					Debug.WriteLine("drag mode started");
				}
				
				if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse) && dragAreaMode)
				{
					dragAreaMode = false;
					Debug.WriteLine("drag mode ended");
				}

				// Mouse position relative to the grid's top-left corner, in pixels.
				Vector2 scrollposmousepos = (mousePos - new Vector2(channelHeaderWdithWithZoom, headerSize));

				float channelHeightWdithZoom = channelHeight * VerticalZoom;
				int spaceBetweenChannels = 4;
				float sliceWidthWidthZoom = sliceWidth * HorizontalZoom;
				// Whole columns from the grid's left edge. For example, with a zoomed column width
				// of 40 and x = 130, this gives 3, plus XScrollOffset.
				int testxm = (int)Math.Floor((double)(scrollposmousepos.X / sliceWidthWidthZoom));
				
				MouseCursX = testxm + XScrollOffset;

				// The remainder inside the column is split into four quarters. For x = 130 and
				// width 40, the remainder is 10, frac is 0.25, frac2 is 1.0, so MouseCursXSub is
				// 1, giving a range of 0 to 3.
				float test = (scrollposmousepos.X % sliceWidthWidthZoom);
				float frac = test / sliceWidthWidthZoom;
				float frac2 = frac * 4;

				double yeet = Math.Floor(frac2);
				MouseCursXSub = (int)yeet;

				// Rows are the zoomed channel height plus a 4-pixel gap. With a zoomed height of
				// 60, each row is 64 pixels, so y = 200 gives row 3 before the scroll offset is
				// added.
				MouseCursY = (int)Math.Floor((double)(scrollposmousepos.Y / (channelHeightWdithZoom + spaceBetweenChannels))) + YScrollOffset;

				// Holding either mouse button moves the edit cursor to the cell and quarter under
				// the mouse.
				if ((inputState.IsMouseButtonDown(MouseButtons.LeftMouse) || inputState.IsMouseButtonDown(MouseButtons.RightMouse)) && !hoveringLeftAutomation && !hoveringRightAutomation)
				{
					CursY = MouseCursY;
					CursX = MouseCursX;
					cursXSubPos = MouseCursXSub;
				}

			}
			else
			{
				// -1 is used when the mouse is outside the grid or over a slider.
				MouseCursX = -1;
			}

			drawMouseCursor = inputState.MouseActive;

			// Scrolling moves the cursor by the same amount, so it keeps its on-screen place.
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

			// Only the scroll offsets are clamped at 0. The cursor values moved above are left as
			// they are.
			if (XScrollOffset < 0)
				XScrollOffset = 0;
			if (YScrollOffset < 0)
				YScrollOffset = 0;

			// F9, F11, F10 and F12 pick lanes 0, 1, 2 and 3. Every Virtualized helper and
			// selection action uses this lane index.
			if (inputState.IsComboButtonJustPressed(new ComboInput() { Key = Keys.F9 }))
            {
				CurrentAutomationEdit = 0;
            }
			if (inputState.IsComboButtonJustPressed(new ComboInput() { Key = Keys.F12 }))
			{
				CurrentAutomationEdit = 3;
			}
			if (inputState.IsComboButtonJustPressed(new ComboInput() { Key = Keys.F11 }))
			{
				CurrentAutomationEdit = 1;
			}
			if (inputState.IsComboButtonJustPressed(new ComboInput() { Key = Keys.F10 }))
			{
				CurrentAutomationEdit = 2;
			}

			// Slider editing is skipped during drag mode so that a drag from the grid does not
			// change values as it passes over a slider.
			if ((hoveringLeftAutomation || hoveringRightAutomation) && !dragAreaMode)
            {
				if (hoveringLeftAutomation)
                {
					// Pointer position relative to the slider's top-left corner.
					var mousePosRel = (inputState.CurrentState.MouseState.Position - new Point(leftAutomationSliderRect.X, leftAutomationSliderRect.Y)).ToVector2();

					// The top of the slider maps to 1 and the bottom to 0. With a height of 200
					// and a relative y of 50, this gives 0.75. Values above or below the slider
					// are clamped to the range 0 to 1.
					var newval = 1f - (mousePosRel.Y / leftAutomationSliderRect.Height);

					if (newval < 0f)
						newval = 0f;

					if (newval > 1f)
						newval = 1f;

					// On the left slider, the left button sets Start and the right button sets
					// AmpStart. Both write to the first column of the selection.
					if (inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.LeftMouse }))
					{
						SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newval);
						anyChanges = true;
						editAmpWithMouseModeLeft = true;
						LastLeftAutomationAdjusted = DateTime.Now;
					}
					if (inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.RightMouse }))
					{
						SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newval);
						anyChanges = true;
						editAmpWithMouseModeLeft = true;
						LastLeftAutomationAdjusted = DateTime.Now;
					}

					// The mouse edit flag stays set only while a button is held.
					if (!inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.RightMouse }) 
						&& !inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.LeftMouse }))
                    {
						editAmpWithMouseModeLeft = false;
                    }
				}

				if (hoveringRightAutomation)
				{
					var mousePosRel = (inputState.CurrentState.MouseState.Position - new Point(rightAutomationSliderRect.X, rightAutomationSliderRect.Y)).ToVector2();

					var newval = 1f - (mousePosRel.Y / rightAutomationSliderRect.Height);

					if (newval < 0f)
						newval = 0f;

					if (newval > 1f)
						newval = 1f;

					if (inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.LeftMouse }))
                    {
						// The selection end is exclusive, so the last column inside it is End - 1.
						// The check stops an index of -1 from being used.
						if (AutomationSelectEnd.VirtualizedX - 1 >= 0)
                        {
							SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newval);
							anyChanges = true;
							editAmpWithMouseModeRight = true;
							LastRightAutomationAdjusted = DateTime.Now;
						}					
					}

					if (inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.RightMouse }))
					{

						if (AutomationSelectEnd.VirtualizedX - 1 >= 0)
						{
							SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newval);
							anyChanges = true;
							editAmpWithMouseModeRight = true;
							LastRightAutomationAdjusted = DateTime.Now;
						}
					}

					if (!inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.RightMouse }) 
						&& !inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.LeftMouse }))
                    {
						editAmpWithMouseModeRight = false;
					}
				}
			}
			else
            {
				// Gamepad A, Left Shift or the left mouse button starts a selection hold at the
				// cursor. The hold counter counts update calls.
				if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
				{
					initialAutomationSelectStart = CurrentAutomationPos;
					automationSelectHold = 0;
				}
				if (inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse }))
				{
					automationSelectHold++;
					// A hold shorter than 30 updates never starts a selection. At exactly 30, the
					// press position becomes the start. From then on, the end follows the cursor
					// on each update, so the end is never set before the start.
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
					// While the selection button is not held, the row cursor moves normally.
					UpdateInputYCursorPos(game, inputState);
				}
			}

			

			// The selection actions below need both ends to be set and the ends to have different
			// X values.
			if (ShowAutomationSelect)
			{
				if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.X, Key = Keys.C, MouseButton = MouseButtons.RightMouse }) && !hoveringLeftAutomation && !hoveringRightAutomation)
				{
					OpenAutomationCopyMenu(game, inputState);
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.Y, Key = Keys.T }))
				{
					OpenTrickMenu(game, inputState);
				}

				// Left Trigger or Left Alt switches the stick and step edits from Start/End to
				// AmpStart/AmpEnd. It also stops R/B from opening the speed menu.
				var isPressingFilterReso = inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Buttons.LeftTrigger, Key = Keys.LeftAlt });

				if (!isPressingFilterReso)
				{
					if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.B, Key = Keys.R }))
					{
						OpenSetFilterSpeed(game, inputState);
					}
				}

				// The 0.1 dead zone ignores a resting stick. The left stick adds its ramped value
				// to the first column's Start or AmpStart, and the Add helpers clamp the result to
				// the range 0 to 1.
				if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) > 0.1f)
                {
					if (isPressingFilterReso)
						AddVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Left));
					else
						AddVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Left));

					LastLeftAutomationAdjusted = DateTime.Now;
					anyChanges = true;
				}
				// The right stick adjusts the last column inside the selection, at End - 1.
				if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
                {
					if (isPressingFilterReso)
						AddVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right));
					else
						AddVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right));

					LastRightAutomationAdjusted = DateTime.Now;
					anyChanges = true;
				}
				// Q or a left stick click moves the first column's value up to the next multiple
				// of 0.125, and wraps to 0 past 1.
				if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.LeftStick, Key = Keys.Q }))
                {
					if (isPressingFilterReso)
					{
						float nextStep = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpStart;
						nextStep = NextStep(nextStep, 0.125f);
						SetVirtualizedAutomationAmpStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, nextStep);
					}
					else
					{
						float nextStep = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).Start;
						nextStep = NextStep(nextStep, 0.125f);
						SetVirtualizedAutomationStart(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, nextStep);
					}
					LastLeftAutomationAdjusted = DateTime.Now;
					anyChanges = true;
				}

                // E or a right stick click does the same for the last column's End or AmpEnd.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.RightStick, Key = Keys.E }))
                {
                    if (isPressingFilterReso)
                    {
                        float nextStep = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpEnd;
                        nextStep = NextStep(nextStep, 0.125f);
                        SetVirtualizedAutomationAmpEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, nextStep);
                    }
                    else
                    {
                        float nextStep = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).End;
                        nextStep = NextStep(nextStep, 0.125f);
                        SetVirtualizedAutomationEnd(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, nextStep);
                    }
                    LastRightAutomationAdjusted = DateTime.Now;
                    anyChanges = true;
                }

				// The edges are read after this update's edits. Start and AmpStart come from the
				// first column, and End and AmpEnd come from the last.
				if (anyChanges)
				{
					float currentStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).Start;

					float currentEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).End;

					float filterStart = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpStart;

					float filterEnd = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong).AmpEnd;

					// Column x gets a segment running from progress x/width to (x+1)/width. With
					// width 4, start 0 and end 1, the segments are 0 to 0.25, 0.25 to 0.5, 0.5 to
					// 0.75 and 0.75 to 1. Neighbouring columns meet, and the outer edges keep
					// their values.
					int width = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
					for (int x = 0; x < width; x++)
					{
						int currentXVirtualized = x + AutomationSelectStart.VirtualizedX;

						float prog = (float)x / (float)width;
						float progFull = (float)(x + 1) / (float)width;

						float newCurrentStart = MathHelper.Lerp(currentStart, currentEnd, prog);
						float newCurrentEnd = MathHelper.Lerp(currentStart, currentEnd, progFull);
						float newFilterStart = MathHelper.Lerp(filterStart, filterEnd, prog);
						float newFilterEnd = MathHelper.Lerp(filterStart, filterEnd, progFull);

						SetVirtualizedAutomationStart(currentXVirtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newCurrentStart);
						SetVirtualizedAutomationEnd(currentXVirtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newCurrentEnd);
						SetVirtualizedAutomationAmpStart(currentXVirtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newFilterStart);
						SetVirtualizedAutomationAmpEnd(currentXVirtualized, AutomationSelectStart.Y, CurrentAutomationEdit, game.MasterSong, newFilterEnd);
					}
				}

			}
			return false;



		}
		/// <summary>
		/// Returns the smallest multiple of stepSize strictly above input, up to 1. With a step of
		/// 0.125, input 0.3 gives 0.375 and 0.375 gives 0.5. Any input of 1 or more gives 0, which
		/// makes the step cycle.
		/// </summary>
		public float NextStep(float input, float stepSize)
        {
			for (float offset = stepSize ; offset <= 1f; offset += stepSize)
            {
				if (input < offset)
				{
					return offset;
				}
            }
			return 0f;
		}

		/// <summary>
		/// Returns null when there is no block at the position. The lookup itself can change data:
		/// an empty lane array is replaced with the default array for that lane index.
		/// </summary>
		public selbevex.SongData.AutomationDataClass GetVirtualizedAutomation(int virtualisedX, int y, int automation, selbevex.SongData song)
		{
			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block == null)
				return null;

			var auto = block.AutomationSystem[automation];
			// The element index is virtualised X % 4. In C#, a negative X gives a negative index
			// here, which throws and is caught below.
			int subx = virtualisedX % 4;

			if (auto.Automation.Length == 0)
			{
				auto.Automation = new selbevex.SongData.AutomationSystem(automation).Automation;
			}
			// An index past the end of a shorter array is clamped to its last element.
			if (subx > auto.Automation.Length - 1)
			{
				subx = auto.Automation.Length - 1;
			}
			try
            {
				var ret = auto.Automation[subx];
				return ret;
			}
			catch
            {
				// The fallback is a new zeroed object that is not stored in the song, so changes
				// to it are lost.
				return new selbevex.SongData.AutomationDataClass(0f, 0f);
			}
			
			


		}

		/// <summary>
		/// A missing block makes this a no-op. Unlike the getter, this does not repair an empty
		/// array or clamp the index, and it does not clamp the value.
		/// </summary>
		public void SetVirtualizedAutomationStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{			
			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				// AutomationDataClass is a reference type (the getter returns null for it), so
				// setting the local writes into the stored element. Clearing VertexValid flags the
				// lane's vertex data as stale.
				var curautoword = auto.Automation[subx];
				curautoword.Start = value;
				auto.VertexValid = false;
			}
		}

		public void SetVirtualizedAutomationEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{			
			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.End = value;
				auto.VertexValid = false;
			}			
		}
		public void SetVirtualizedAutomationAmpStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{		
			
			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.AmpStart = value;
				auto.VertexValid = false;
			}					
		}

		public void SetVirtualizedAutomationAmpEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{

			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.AmpEnd = value;
				auto.VertexValid = false;
			}			
		}


		/// <summary>
		/// Adds value and then clamps the result to the range 0 to 1. For example, 0.9 + 0.2 gives
		/// 1.
		/// </summary>
		public void AddVirtualizedAutomationStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{

			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.Start += value;
				if (curautoword.Start > 1)
				{
					curautoword.Start = 1;
				}
				if (curautoword.Start < 0)
				{
					curautoword.Start = 0;
				}
				auto.VertexValid = false;
			}			
		}

		public void AddVirtualizedAutomationAmpStart(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{

			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.AmpStart += value;
				if (curautoword.AmpStart > 1)
				{
					curautoword.AmpStart = 1;
				}
				if (curautoword.AmpStart < 0)
				{
					curautoword.AmpStart = 0;
				}
				auto.VertexValid = false;
			}
		}
		public void AddVirtualizedAutomationEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{

			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.End += value;
				if (curautoword.End > 1)
				{
					curautoword.End = 1;
				}
				if (curautoword.End < 0)
				{
					curautoword.End = 0;
				}
				auto.VertexValid = false;
			}
		}

		public void AddVirtualizedAutomationAmpEnd(int virtualisedX, int y, int automation, selbevex.SongData song, float value)
		{
			var block = song.SafeGetBlockVirtualizedX(virtualisedX, y);

			if (block != null)
			{
				var auto = block.AutomationSystem[automation];
				int subx = virtualisedX % 4;
				var curautoword = auto.Automation[subx];
				curautoword.AmpEnd += value;
				if (curautoword.AmpEnd > 1)
				{
					curautoword.AmpEnd = 1;
				}
				if (curautoword.AmpEnd < 0)
				{
					curautoword.AmpEnd = 0;
				}
				auto.VertexValid = false;
			}			

			
		}


		/// <summary>
		/// True only when both endpoints exist and cover at least one column.
		/// </summary>
		public bool ShowAutomationSelect 
		{
			get 
			{ 
				return xAutomationSelectStart != null && xAutomationSelectEnd != null && AutomationSelectStart.VirtualizedX != AutomationSelectEnd.VirtualizedX; 
			} 
		}

		/// <summary>
		/// A new object is built on each read, so a caller changing it does not move the cursor.
		/// </summary>
		private AutomationPackedPosition CurrentAutomationPos
        {
			get { return new AutomationPackedPosition(CursX, CursY, cursXSubPos); }
        }

		/// <summary>
		/// Returns null before a selection starts, and the raw start while only the start is set.
		/// After that it returns the smaller X with the row clamped to at least 0.
		/// </summary>
		public AutomationPackedPosition AutomationSelectStart
		{
			get 
			{
				if (xAutomationSelectStart == null)
					return null;

				if (xAutomationSelectEnd == null)
					return xAutomationSelectStart;

				int startQuarterX = xAutomationSelectStart.VirtualizedX;
				int endQuarterX = xAutomationSelectEnd.VirtualizedX;

				int selectionQuarterXBlockStart = Math.Min(startQuarterX, endQuarterX);

				return new AutomationPackedPosition(selectionQuarterXBlockStart, Math.Max(xAutomationSelectStart.Y, 0));
			}			
		}


		/// <summary>
		/// This reads xAutomationSelectStart without a null check. It relies on the end only being
		/// set after the start. The larger X is used, and the loops treat it as exclusive.
		/// </summary>
		public AutomationPackedPosition AutomationSelectEnd
		{
			get 
			{
				if (xAutomationSelectEnd == null)
					return null;

				int startQuarterX = xAutomationSelectStart.VirtualizedX;
				int endQuarterX = xAutomationSelectEnd.VirtualizedX;

				int selectionQuarterXBlockEnd = Math.Max(startQuarterX, endQuarterX);

				// In AutomationEditor mode the end keeps the start's row, so the selection stays
				// within one lane row.
				return new AutomationPackedPosition(selectionQuarterXBlockEnd, Mode == SequencerMode.AutomationEditor ? xAutomationSelectStart.Y : xAutomationSelectEnd.Y);				
			}
			
		}

		/// <summary>
		/// Applies the given trick to every column of the selection and sets the amp values to
		/// 0.25.
		/// </summary>
		private void SetTrick(selbevex.Game1 game, int trick)
		{
			Debug.WriteLine(AutomationSelectStart.VirtualizedX);
			int accel = 2;
			int startpos = 0;
			int step = 0;
			// accel is fixed at 2, so step is 256. The start position then wraps at 512, so
			// columns alternate 0, 256, 0, 256.
			if (accel == 1) step = 128;
			if (accel == 2) step = 256;
			for (int i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
			{
				var song = game.MasterSong;
				var block = song.SafeGetBlockVirtualizedX(i, AutomationSelectStart.Y);
				int j = (int)Math.Floor(i / 4f);

				block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Type = (short)trick;
				block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (short)startpos;
				block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = (short)accel;
				block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpStart = 0.25f;
				block.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].AmpEnd = 0.25f;

				block.AutomationSystem[CurrentAutomationEdit].VertexValid = false;

				startpos += step;
				if (startpos >= 512) startpos = 0;
			}
		}

		/// <summary>
		/// Shows a context menu at the cursor with copy, clear, paste, trick and trick-speed
		/// entries. It is pushed onto the screen manager as its own screen.
		/// </summary>
		private void OpenAutomationCopyMenu(selbevex.Game1 game, StateAwareInputState inputState)
		{
			ContextMenu cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel()
			{
				Position = CursorPosition(inputState),
				ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
					{
						new ContextMenu.ContextMenuModel.MenuItem()
						{
							Text = "Copy Automation",
							Action = () => CopyAutomationArea(game),
							CloseOnAction = true
						},
						new ContextMenu.ContextMenuModel.MenuItem()
						{
							Text = "Clear Automation",
							Action = () => ClearAutomationArea(game),
							CloseOnAction = true
						},
						new ContextMenu.ContextMenuModel.MenuItem()
						{
							Text = "Paste Automation",
							Action = () => PasteAutomationArea(game),
							CloseOnAction = true
						},
						new ContextMenu.ContextMenuModel.MenuItem()
						{
							Text = "Select Trick",
							Action = () => OpenTrickMenu(game, inputState),
							CloseOnAction = true,
							GoesToFurtherMenu = true
						},
						new ContextMenu.ContextMenuModel.MenuItem()
						{
							Text = "Select Trick Speed",
							Action = () => OpenSetFilterSpeed(game, inputState),
							CloseOnAction = true,
							GoesToFurtherMenu = true
						},
					}
			});
			ScreenManager.AddScreen(cm);
		}

		/// <summary>
		/// The buffer gets one entry per selected column, in order from the start column. Any
		/// earlier buffer is replaced.
		/// </summary>
		private void CopyAutomationArea(selbevex.Game1 game)
		{			
			int width = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
			AutomationCopyBuffer = new AutomationDataClass[width];
			int dataPos = 0;
			for (int x = AutomationSelectStart.VirtualizedX; x < AutomationSelectEnd.VirtualizedX; x++)
			{
				BlockData block = game.MasterSong.SafeGetBlockVirtualizedX(x, AutomationSelectStart.Y);

				var auto = block.AutomationSystem[CurrentAutomationEdit].Automation[x % 4];

				// New objects are built so that later edits to the song do not change the buffered
				// values.
				AutomationCopyBuffer[dataPos] = new AutomationDataClass(0f, 0f)
				{
					Start = auto.Start,
					End = auto.End,
					AmpStart = auto.AmpStart,
					AmpEnd = auto.AmpEnd,
					TrickSystem = new TrickSystem(auto.TrickSystem)
				};
				dataPos++;
			}
		}

		/// <summary>
		/// Each column is replaced with the lane's reset value: 0.75 for lane 0, 1 for lanes 1 and
		/// 2, and 0 for lane 3. Any other lane index is only invalidated.
		/// </summary>
		private void ClearAutomationArea(selbevex.Game1 game)
		{			
			int dataPos = 0;
			for (int x = AutomationSelectStart.VirtualizedX; x < AutomationSelectEnd.VirtualizedX; x++)
			{
				BlockData block = game.MasterSong.SafeGetBlockVirtualizedX(x, AutomationSelectStart.Y);

				var auto = block.AutomationSystem[CurrentAutomationEdit].Automation[x % 4];

				if (CurrentAutomationEdit == 0)
					block.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new AutomationDataClass(0.75f, 0.75f);
				if (CurrentAutomationEdit == 1 || CurrentAutomationEdit == 2)
					block.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new AutomationDataClass(1f, 1f);
				if (CurrentAutomationEdit == 3)
					block.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new AutomationDataClass(0f, 0f);
				block.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
				dataPos++;
			}
		}
		/// <summary>
		/// Writes the buffered values into the existing elements, starting at the edit cursor. It
		/// does nothing until something has been copied.
		/// </summary>
		private void PasteAutomationArea(selbevex.Game1 game)
		{			
			if (AutomationCopyBuffer == null)
				return;

			for (int i = 0; i < AutomationCopyBuffer.Length; i++)
			{
				// CurrentAutomationPos returns a fresh object, so advancing VirtualizedX here
				// shifts only the paste target and not the cursor.
				var pos = CurrentAutomationPos;
				pos.VirtualizedX += i;

				BlockData block = game.MasterSong.SafeGetBlockVirtualizedX(pos.VirtualizedX, CursY);

				// The row comes from CursY and the element index from the position's Xsub % 4, not
				// from the selection.
				var auto = block.AutomationSystem[CurrentAutomationEdit].Automation[pos.Xsub % 4];

				auto.AmpEnd = AutomationCopyBuffer[i].AmpEnd;
				auto.AmpStart = AutomationCopyBuffer[i].AmpStart;
				auto.End = AutomationCopyBuffer[i].End;
				auto.Start = AutomationCopyBuffer[i].Start;
				auto.TrickSystem = new TrickSystem(AutomationCopyBuffer[i].TrickSystem);

				block.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
			}
		}
	}
}
