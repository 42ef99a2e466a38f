/*
 * Shows a panel that slides up from the bottom of the screen over a sequencer screen. It displays
 * the song name, zoom and scroll values, and buttons for switching editor modes and picking
 * automation lanes. The host calls Update to animate the slide, UpdateInput to read mouse,
 * keyboard and gamepad input, and Draw to render the panel. These calls share state through
 * fields: closeMe starts the slide-out, and actualTop sets both the panel's position and its fade.
 * Draw stores barTop, and the next UpdateInput uses it for mouse hit tests, so the clickable
 * rectangles follow the panel while it moves.
 */
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using selbevex.Helpers;
using Solids;
using Xbox360Game4;

namespace selbevex.Screens
{
    /// <summary>
    /// Overlay screen that edits another SequencerScreen's zoom, scroll, mode and automation
    /// choices, and closes itself once any input rule sets closeMe.
    /// </summary>
    public class SpeedMenuScreen : IInputableScreen, IScreen
    {
        /// <summary>
        /// Picks the close rule in UpdateInput: if false, the panel stays open while LeftShoulder
        /// or Tab is held; if true, it stays open while the mouse is active and closes on certain
        /// clicks.
        /// </summary>
        private bool wasTriggeredViaMouse = false;
        private bool isGamePad;
        private readonly Assets assets;

        public bool IsActive { get; set; }
        private float opacity = 0f;
        private SequencerScreen sequencerScreen;
        /// <summary>
        /// Current slide height in pixels, eased from 0 toward 200 while open and back toward 0
        /// while closing. Draw divides it by 200 to get the panel opacity.
        /// </summary>
        private float actualTop = 0f;
        private bool closeMe = false;
        /// <summary>
        /// Gap in pixels kept between the panel and the bottom edge. With the panel fully open its
        /// top sits at bottomEdge - 230, which UpdateInput uses as the click-outside line.
        /// </summary>
        private int statusBar = 30;
        /// <summary>
        /// Set by Draw and read by UpdateInput's hit tests, so the hit tests use the position from
        /// the most recent Draw.
        /// </summary>
        private int barTop = 0;
        private int frames = 0;
        /// <summary>
        /// Stays false until a frame in which no cursor direction is held. Once true it is never
        /// reset here, so a direction held when the panel opens does not switch modes at once.
        /// </summary>
        private bool hasReleased = false;
        private bool mouseMode;
        /// <summary>
        /// Mouse position, updated only while the panel was opened by mouse and the mouse is
        /// active; Draw's hover tests read the last stored value.
        /// </summary>
        private Vector2 mp;

        /// <summary>
        /// The panel starts fully hidden (actualTop 0) and slides in through Update; mouseTriggered
        /// is fixed for the panel's whole life.
        /// </summary>
        public SpeedMenuScreen(Assets assets, SequencerScreen seqScreen, bool mouseTriggered)
        {
            this.assets = assets;
            sequencerScreen = seqScreen;
            wasTriggeredViaMouse = mouseTriggered;
        }

        /// <summary>
        /// Renders the panel at the height given by actualTop and always returns false. Row layout:
        /// the song name at row 0, scroll values at row 1 (right-stick icon), zoom values at row 2
        /// (left-stick icon), with 55 pixels per row, starting 20 pixels in from the panel's left
        /// and top.
        /// </summary>
        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            frames++;
            // Opacity follows the slide: at actualTop 100 the panel and its text are drawn at half
            // strength, and at 200 at full strength.
            var opa = actualTop / 200f;
            var heightActual = 200 - 1;
            // Example: bottomEdge 720 with the panel fully open gives barTop = 720 - 200 - 30 =
            // 490.
            barTop = game.bottomEdge - (int)actualTop - statusBar;
                
            SpriteBatchManager.StartBatch();
            SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * (1f - 800 / actualTop));
                
            SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, barTop, game.rightEdge, heightActual), Color.White * 0.8f * opa);
            int left = 20;
            int heightPerRow = 55;
            Vector2 baseMomoo = new Vector2(left, barTop + left);
            SpriteBatchManager.SpriteBatch.DrawString(assets.textule, "'" + game.MasterSong.Name + "' by " + game.MasterSong.Author, baseMomoo, Color.Black * opa);
                
            SpriteBatchManager.SpriteBatch.Draw(assets.XboxButtons.GetTexture(), baseMomoo + new Vector2(0, heightPerRow * 2),
                XboxButtons.GetSource(XboxButtons.ButtonTypes.LeftStick), Color.White * opa, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 1.0f);
            // Zoom factors are shown as percentages with two decimals, so a zoom of 1.5 reads
            // "150.00%".
            SpriteBatchManager.SpriteBatch.DrawString(assets.textule, "Zoom: " + (sequencerScreen.HorizontalZoom * 100f).ToString("0.00") + "% x "  +(sequencerScreen.VerticalZoom * 100f).ToString("0.00") + "%", baseMomoo + new Vector2(65, 8) + new Vector2(0, heightPerRow * 2), Color.Black * opa);

            SpriteBatchManager.SpriteBatch.Draw(assets.XboxButtons.GetTexture(), baseMomoo + new Vector2(0, heightPerRow),
                XboxButtons.GetSource(XboxButtons.ButtonTypes.RightStick), Color.White * opa, 0.0f, Vector2.Zero, 0.5f, SpriteEffects.None, 1.0f);

            SpriteBatchManager.SpriteBatch.DrawString(assets.textule, "Scroll: " +sequencerScreen.XScrollOffset + "x" + sequencerScreen.YScrollOffset , baseMomoo + new Vector2(65, 8)+new Vector2(0,heightPerRow), Color.Black * opa);


            var highlightColor = Color.Green * 0.5f;
            // The three mode tiles appear only outside Normal mode. Their rectangles (x =
            // rightEdge - 223, y offsets 4, 68 and 131, size 109x63) must match the ones
            // UpdateInput hit-tests.
            if (sequencerScreen.Mode != SequencerMode.Normal)
            {
                SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 338, barTop, 488, heightActual), Color.Black * 0.9f * opa);

                var loopRect = new Rectangle(game.rightEdge - 223, barTop + 4, 109, 63);
                var loopColor = Color.White * opa;
                // The tile for the current mode is drawn at full strength and the others at 60%; a
                // mouse hover then replaces either with half-strength green.
                if (sequencerScreen.Mode != SequencerMode.LoopEditor)
                    loopColor = Color.White * 0.6f * opa;
                if (mouseMode && loopRect.Contains(mp))
                    loopColor = highlightColor;

                     
                // Every hundredth frame writes the loop tile colour and the stored mouse position
                // to debug output.
                if(frames%100 == 0) Debug.WriteLine(loopColor);
              if(frames%100 == 0)      Debug.WriteLine(mp);
                ExtendSpriteBatch.Draw(SpriteBatchManager.SpriteBatch, assets.xmb00, loopRect, loopColor);
                // The key or pad hint sits 50 pixels left of its tile and uses the same
                // full-or-60% rule as the tile, with no hover override.
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 4), 50, XboxButtons.ButtonTypes.DpadUp, "F1", sequencerScreen.Mode == SequencerMode.LoopEditor ? Color.White * opa : Color.White * 0.6f * opa);

                var triggerRect = new Rectangle(game.rightEdge - 223, barTop + 68, 109, 63);

                var triggerColor = sequencerScreen.Mode == SequencerMode.TriggerFxEditor ? Color.White * opa : Color.White * 0.6f * opa;
                if (mouseMode&& triggerRect.Contains(mp))
                    triggerColor = highlightColor;
                  
                ExtendSpriteBatch.Draw(SpriteBatchManager.SpriteBatch, assets.xmb02, triggerRect, triggerColor);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 68), 50, XboxButtons.ButtonTypes.DpadLeft, "F2", sequencerScreen.Mode == SequencerMode.TriggerFxEditor ? Color.White * opa : Color.White * 0.6f * opa);

                var automationColor = sequencerScreen.Mode == SequencerMode.AutomationEditor ? Color.White * opa : Color.White * 0.6f * opa;
                var automationRect = new Rectangle(game.rightEdge - 223, barTop + 131, 109, 63);
                if (mouseMode && automationRect.Contains(mp))
                    automationColor = highlightColor;
                        
                ExtendSpriteBatch.Draw(SpriteBatchManager.SpriteBatch, assets.xmb01, automationRect, automationColor);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 131), 50, XboxButtons.ButtonTypes.DpadDown, "F3", sequencerScreen.Mode == SequencerMode.AutomationEditor ? Color.White * opa : Color.White * 0.6f * opa);
            }
            // Automation lane selector, arranged as a diamond and shifted 338 pixels further left
            // than the playback layout. Index mapping: 0 Volume/A/F9, 1 Red/B/F11, 2 Blue/X/F10, 3
            // Echo/Y/F12; the lane equal to CurrentAutomationEdit is drawn brighter.
            if (sequencerScreen.Mode == SequencerMode.AutomationEditor)
            {
                SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 676 - 70, barTop, 408, heightActual), Color.Black * 0.5f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 4), 75, XboxButtons.ButtonTypes.YButton, "F12", sequencerScreen.CurrentAutomationEdit == 3 ? Color.White * opa : Color.White * 0.6f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 332 - 338 - 50, barTop + 68), 75, XboxButtons.ButtonTypes.XButton, "F10", sequencerScreen.CurrentAutomationEdit == 2 ? Color.White * opa : Color.White * 0.6f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 115 - 338 - 50, barTop + 68), 75, XboxButtons.ButtonTypes.BButton, "F11", sequencerScreen.CurrentAutomationEdit == 1 ? Color.White * opa : Color.White * 0.6f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 131), 75, XboxButtons.ButtonTypes.AButton, "F9", sequencerScreen.CurrentAutomationEdit == 0 ? Color.White * opa : Color.White * 0.6f * opa);

                // Label text colours are not multiplied by opa; only the outline colour passed
                // after them fades with the slide.
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Echo", new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 4) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 3 ? Color.Yellow : Color.Yellow * 0.6f, Color.Black * opa);
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Blue", new Vector2(game.rightEdge - 332 - 338 - 50, barTop + 68) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 2 ? Color.Blue : Color.Blue * 0.6f, Color.Black * opa);
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Red", new Vector2(game.rightEdge - 115 - 338 - 50, barTop + 68) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 1 ? Color.Red : Color.Red * 0.6f, Color.Black * opa);
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Volume", new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 131) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 0 ? Color.Green : Color.Green * 0.6f, Color.Black * opa);

            }

            // Same diamond as the automation selector but without the 338-pixel shift. Here
            // brightness shows the on/off state of each UserSettings playback toggle, not a single
            // selected index.
            if (sequencerScreen.Mode == SequencerMode.PlayBack)
            {
                SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 338 - 70, barTop, 408, heightActual), Color.Black * 0.5f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 4), 75, XboxButtons.ButtonTypes.YButton, "F12", game.UserSettings.YellowAutomationInPlayback ? Color.White * opa : Color.White * 0.6f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 332 - 50, barTop + 68), 75, XboxButtons.ButtonTypes.XButton, "F10", game.UserSettings.BlueAutomationInPlayback ? Color.White * opa : Color.White * 0.6f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 115 - 50, barTop + 68), 75, XboxButtons.ButtonTypes.BButton, "F11", game.UserSettings.RedAutomationInPlayback ? Color.White * opa : Color.White * 0.6f * opa);
                DrawingHelper.DrawInputButton(assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 131), 75, XboxButtons.ButtonTypes.AButton, "F9", game.UserSettings.GreenAutomationInPlayback ? Color.White * opa : Color.White * 0.6f * opa);

                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Echo", new Vector2(game.rightEdge - 223 - 50, barTop + 4) + new Vector2(80, 25), game.UserSettings.YellowAutomationInPlayback ? Color.Yellow : Color.Yellow * 0.6f, Color.Black * opa);
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Blue", new Vector2(game.rightEdge - 332 - 50, barTop + 68) + new Vector2(80, 25), game.UserSettings.BlueAutomationInPlayback ? Color.Blue : Color.Blue * 0.6f, Color.Black * opa);
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Red", new Vector2(game.rightEdge - 115 - 50, barTop + 68) + new Vector2(80, 25), game.UserSettings.RedAutomationInPlayback ? Color.Red : Color.Red * 0.6f, Color.Black * opa);
                ExtendSpriteBatch.DrawString(SpriteBatchManager.SpriteBatch, assets.esfont,
                    "Volume", new Vector2(game.rightEdge - 223 - 50, barTop + 131) + new Vector2(80, 25), game.UserSettings.GreenAutomationInPlayback ? Color.Green : Color.Green * 0.6f, Color.Black * opa);

            }
            // A 30x30 square in the bottom-left corner, purple normally and green under the mouse.
            // Clicking it in UpdateInput opens the main menu.
            if (mouseMode)
            {
                var rect = new Rectangle(0, game.bottomEdge - 30, 30, 30);
                var rectColor = Color.Purple;
                if (rect.Contains(mp))
                {
                    rectColor = Color.Green;
                }
                    
                SpriteBatchManager.SpriteBatch.Draw(game.pixel, rect, rectColor);
            }
            SpriteBatchManager.EndBatch();
            return false;
        }

        /// <summary>
        /// Eases actualTop by a quarter of the remaining distance on each call, not per second, so
        /// the slide speed depends on how often Update runs. Returns true only once closing has
        /// brought the height below 1 pixel.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if (!closeMe)
            {
                // Opening from 0 goes 50, 87.5, 115.6, and so on, getting closer to 200 without an
                // exact end.
                actualTop = MathHelper.Lerp(actualTop, 200, 0.25f);
            }
            else
            {
                actualTop = MathHelper.Lerp(actualTop, 0, 0.25f);

                // From fully open, 200 × 0.75^n drops below 1 after 19 calls, so closing takes 19
                // updates.
                if (actualTop < 1f)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads input once per frame and always returns false. Close conditions and mode requests
        /// only set closeMe or sequencerScreen.RequestedMode; the slide-out itself happens later in
        /// Update.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            isGamePad = inputState.GamePadActive;
            mouseMode = inputState.MouseActive;
            if (!wasTriggeredViaMouse)
            {
                // Hold-to-show behaviour: as soon as neither LeftShoulder nor Tab is held, the
                // panel starts closing.
                if (!inputState.IsComboButtonDown(new ComboInput()
                {
                    GamePadButton = Buttons.LeftShoulder,
                    Key = Keys.Tab
                }))
                {
                    closeMe = true;
                }
            }
            else
            {
                if (!mouseMode)
                {
                    closeMe = true;
                }
                else
                {
                    // These hit tests run only on a left click that has just happened and only in
                    // mouse-opened mode. More than one of the following checks can match the same
                    // click.
                    mp = inputState.CurrentState.MouseStatePosition;
                    
                    var rect = new Rectangle(0, game.bottomEdge - 30, 30, 30);

                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                    {
                        if (rect.Contains(mp))
                        {
                            Menus.MainMenu.Open(game, inputState, sequencerScreen);
                            closeMe = true;
                        }

                      
                        // A click above the fully open panel's top (bottomEdge - 230) counts as
                        // clicking outside it.
                        if (mp.Y < game.bottomEdge - 230)
                        {
                            closeMe = true;
                        }
                        if (new Rectangle(game.rightEdge - 223, barTop + 4, 109, 63).Contains(mp))
                        {
                            sequencerScreen.RequestedMode = SequencerMode.LoopEditor;
                            closeMe = true;
                        }

                        if (new Rectangle(game.rightEdge - 223, barTop + 68, 109, 63).Contains(mp))
                        {
                            sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor;
                            closeMe = true;
                        }

                        if (new Rectangle(game.rightEdge - 223, barTop + 131, 109, 63).Contains(mp))
                        {
                            // Choosing the automation editor turns the sequencer's cell selection
                            // into an automation selection whose end X is one past the selected
                            // column. For example, SelectStart (3,5) and SelectEnd (7,5) give
                            // start (3,5,0) and end (8,5,0).
                            sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                            sequencerScreen.xAutomationSelectStart =
                                new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectStart.X, (int)sequencerScreen.SelectStart.Y, 0);
                            sequencerScreen.xAutomationSelectEnd =
                                new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectEnd.X + 1, (int)sequencerScreen.SelectEnd.Y, 0);
                            closeMe = true;
                           
                        }
                    }
                }
            }
          
            // In the automation editor, A/F9, B/F11, X/F10 and Y/F12 select lanes 0, 1, 2 and 3,
            // matching the diamond in Draw, and each choice closes the panel.
            if (sequencerScreen.Mode == SequencerMode.AutomationEditor)
            {
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.A,
                    Key = Keys.F9
                }))
                {
                    sequencerScreen.CurrentAutomationEdit = 0;
                    closeMe = true;
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.Y,
                    Key = Keys.F12
                }))
                {
                    sequencerScreen.CurrentAutomationEdit = 3;
                    closeMe = true;
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.B,
                    Key = Keys.F11
                }))
                {
                    sequencerScreen.CurrentAutomationEdit = 1;
                    closeMe = true;
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.X,
                    Key = Keys.F10
                }))
                {
                    sequencerScreen.CurrentAutomationEdit = 2;
                    closeMe = true;
                }
            }
            // In playback, the same buttons flip the per-colour playback settings and leave the
            // panel open, so several can be toggled in one visit.
            if (sequencerScreen.Mode == SequencerMode.PlayBack)
            {
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.A,
                    Key = Keys.F9
                }))
                {
                    game.UserSettings.GreenAutomationInPlayback = !game.UserSettings.GreenAutomationInPlayback;
                }

                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.Y,
                    Key = Keys.F12
                }))
                {
                    game.UserSettings.YellowAutomationInPlayback = !game.UserSettings.YellowAutomationInPlayback;
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.B,
                    Key = Keys.F11
                }))
                {
                    game.UserSettings.RedAutomationInPlayback = !game.UserSettings.RedAutomationInPlayback;

                }
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.X,
                    Key = Keys.F10
                }))
                {
                    game.UserSettings.BlueAutomationInPlayback = !game.UserSettings.BlueAutomationInPlayback;

                }
            }

            // Clicking the left stick or pressing NumPad0 sets both zoom axes to 1.5.
            if (inputState.IsComboButtonJustPressed(new ComboInput()
            {
                GamePadButton = Buttons.LeftStick,
                Key = Keys.NumPad0
            }))
            {
                sequencerScreen.VerticalZoom = 1.5f;
                sequencerScreen.HorizontalZoom = 1.5f;
            }

            // Stick values of 0.1 or less in magnitude are ignored as dead zone. Zoom changes in
            // proportion to its current value: at 1.5 with a 1/60 s frame and the stick fully up
            // (Y = 1), it drops by 0.025 to 1.475. Pushing up zooms out vertically.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) > 0.1f)
            {
                var vertChange = sequencerScreen.VerticalZoom * gameTime.ElapsedGameTime.TotalSeconds * -inputState.CurrentState.GamePadState.ThumbSticks.Left.Y;
                sequencerScreen.VerticalZoom+= (float)vertChange;

            }
            // Pushing right grows horizontal zoom by the same proportional rule; pushing left
            // shrinks it.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.X) > 0.1f)
            {
                var vertChange = sequencerScreen.HorizontalZoom * gameTime.ElapsedGameTime.TotalSeconds *  inputState.CurrentState.GamePadState.ThumbSticks.Left.X;
                sequencerScreen.HorizontalZoom+= (float)vertChange;

            }
            // The cast truncates toward zero, so a stick value under 0.625 in magnitude moves
            // nothing: 0.5 × 1.6 = 0.8 becomes 0, while a full push moves one unit per frame.
            // Pushing up decreases both the cursor Y and the scroll Y.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
            {
                sequencerScreen.CursY -= (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 1.6f);
                sequencerScreen.YScrollOffset -= (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 1.6f);
                
            }

            // Cursor X and scroll X move together by the same truncated step as the vertical case.
            // Only these horizontal values are clamped at zero here.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.X) > 0.1f)
            {
                sequencerScreen.CursX += (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.X * 1.6f);
                sequencerScreen.XScrollOffset += (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.X * 1.6f);

                if(sequencerScreen.XScrollOffset < 0)
                    sequencerScreen.XScrollOffset = 0;

                if(sequencerScreen.CursX < 0)
                    sequencerScreen.CursX = 0;

            }

            // Part of the gate below: mode changes by cursor direction wait until every direction
            // has been let go at least once.
            if (!inputState.CursorRight && !inputState.CursorDown && !inputState.CursorLeft && !inputState.CursorUp)
            {
                hasReleased = true;
            }
            // Outside Normal mode, a cursor direction or F-key requests the matching mode and
            // closes the panel: left/F2 trigger FX, up/F1 loop, down/F3 automation. These match
            // the tile order and key hints drawn in Draw.
            if (sequencerScreen.Mode != SequencerMode.Normal && hasReleased)
            {
                if (inputState.CursorLeft || inputState.IsKeyboardKeyJustPressed(Keys.F2))
                {
                    sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor;
                    closeMe = true;
                }

                if (inputState.CursorUp || inputState.IsKeyboardKeyJustPressed(Keys.F1))
                {
                    sequencerScreen.RequestedMode = SequencerMode.LoopEditor;
                    closeMe = true;
                }

                // Sets up the automation selection exactly as the mouse path does, with the end X
                // one past the selected column.
                if (inputState.CursorDown || inputState.IsKeyboardKeyJustPressed(Keys.F3))
                {
                    sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                    sequencerScreen.xAutomationSelectStart =
                        new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectStart.X, (int)sequencerScreen.SelectStart.Y, 0);
                    sequencerScreen.xAutomationSelectEnd =
                        new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectEnd.X + 1, (int)sequencerScreen.SelectEnd.Y, 0);
                    closeMe = true;
                }
            }

            return false;
        }
    }
}
