/*
 * Shows a control bar that slides up over the sequencer. It lets the user read and change zoom and
 * scroll, switch editing mode and pick an automation channel by keyboard, gamepad or mouse. Update
 * eases actualTop toward 200 while open and toward 0 once closeMe is set. Draw turns actualTop
 * into barTop and a fade factor each frame, and UpdateInput hit-tests clicks against rectangles
 * built from that barTop, so click areas follow the last drawn frame. Every action writes its
 * result to the shared SequencerScreen and sets closeMe, which starts the slide-out.
 */
using selbevex;
using dorvezo.Helpers;
using dorvezo.Screens;
using dorvezo.Screens.Menus;
using BriroLin;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using Xbox360Game4;

namespace dorvezo.Screens
{
    public class SpeedMenuScreen : IInputableScreen, IScreen
    {
        /// <summary>
        /// Copied from the input state on each UpdateInput call and passed to every DrawInputButton
        /// call.
        /// </summary>
        private bool isGamePad;
        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        private float opacity = 0;
        private SequencerScreen sequencerScreen;
        /// <summary>
        /// Chooses the close rule. When false, the bar lives only while the LeftShoulder/Tab combo
        /// is held. When true, it stays until a click closes it or the mouse stops being the active
        /// input.
        /// </summary>
        private bool wasTriggeredViaMouse = false;
        /// <summary>
        /// Starts false, so a D-pad direction still held when the bar opens does not pick a mode.
        /// It becomes true once all four cursor directions read released, and nothing in this class
        /// sets it back to false.
        /// </summary>
        private bool hasReleased;
        /// <summary>
        /// Last mouse position, refreshed only on the mouse-triggered path; Draw reads it for hover
        /// colours even though Draw itself never updates it.
        /// </summary>
        private Point mp;
        /// <summary>
        /// Height the bar has slid up, eased between 0 and 200 by Update; Draw derives both the bar
        /// position and its fade from it.
        /// </summary>
        private float actualTop = 0;
        /// <summary>
        /// Once true, Update eases the bar back down; nothing here sets it false again.
        /// </summary>
        private bool closeMe = false;
        /// <summary>
        /// Height in pixels kept free under the bar; the 30x30 back square sits in this strip.
        /// </summary>
        private const int statusBar = 30;
        /// <summary>
        /// Written in Draw and read in UpdateInput for hit tests, so clicks are tested against the
        /// position from the latest drawn frame.
        /// </summary>
        private int barTop = 0;
        /// <summary>
        /// Mirrors inputState.MouseActive and turns on the hover colours and the back square.
        /// </summary>
        private bool mouseMode;
        private  int frames = 0;

        /// <summary>
        /// mouseTriggered picks the close rule described at wasTriggeredViaMouse. The bar starts
        /// fully collapsed, with actualTop at 0.
        /// </summary>
        public SpeedMenuScreen(ExtendedSpriteBatch spriteBatch, Assets assets, SequencerScreen seqScreen, bool mouseTriggered)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            this.sequencerScreen = seqScreen;
            this.wasTriggeredViaMouse = mouseTriggered;
        }

        /// <summary>
        /// Draws the whole bar in one Begin/End pair and always returns false.
        /// </summary>
        public bool Draw(GameTime gameTime, Game1 game)
        {
            frames += 1;
            // Fade factor from 0 to 1. At actualTop 100 the bar contents draw at half strength,
            // and at 200 at full strength.
            var barGlowControl = actualTop / 200;
            var barHeight = 200 - 1;
            // Example: with bottomEdge 720 and the bar fully open at 200, barTop is 720 - 200 - 30
            // = 490. The 199-pixel bar then covers rows 490 to 688 and leaves the bottom strip
            // clear.
            barTop = game.bottomEdge - (int)actualTop - statusBar;
            spriteBatch.Begin("Draw", 44);

            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * (1f - (800f / actualTop)));
            spriteBatch.Draw(game.pixel, new Rectangle(0, barTop, game.rightEdge, barHeight), (Color.White * .8f) * barGlowControl);

            int margin = 20;
            // Used as a vertical offset: the stick prompts sit 110 pixels below the song title
            // line.
            var offSetX = 110;

            var speedIconPoint = new Vector2(margin, barTop + margin);
            spriteBatch.DrawString(assets.textule, $"\'{game.MasterSong.Name}\' by {game.MasterSong.Author}", speedIconPoint, (Color.Black) * barGlowControl);

            spriteBatch.Draw(assets.XboxButtons, speedIconPoint + new Vector2(game.rightEdge / 3f, offSetX), XboxButtons.GetSource(XboxButtons.ButtonTypes.LeftStick), Color.White * barGlowControl, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 1);
            // Zoom values are shown as percentages with two decimals, e.g. a HorizontalZoom of
            // 1.2345 reads 123.45%.
            spriteBatch.DrawString(assets.textule, $"Zoom: {(sequencerScreen.HorizontalZoom * 100).ToString("0.00")}% x {(sequencerScreen.VerticalZoom * 100).ToString("0.00")}%", speedIconPoint + new Vector2(65, 8) + new Vector2(game.rightEdge / 3f, offSetX), Color.Black * barGlowControl);

            spriteBatch.Draw(assets.XboxButtons, speedIconPoint + new Vector2(0, offSetX), XboxButtons.GetSource(XboxButtons.ButtonTypes.RightStick), Color.White * barGlowControl, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 1);
            spriteBatch.DrawString(assets.textule, $"Scroll: {sequencerScreen.XScrollOffset}x{sequencerScreen.YScrollOffset}", speedIconPoint + new Vector2(65, 8) + new Vector2(0, offSetX), Color.Black * barGlowControl);

            // Hover colour for the mode keys; when the cursor is over a key, it replaces the
            // mode-based colour.
            var dormant = Color.Green * 0.5f;

            // The mode switcher is drawn only outside plain Sequencer mode; in Sequencer mode the
            // bar shows just the title, zoom and scroll.
            if (sequencerScreen.Mode != SequencerMode.Sequencer)
            {
                spriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 338, barTop, 488, barHeight), (Color.Black * .9f) * barGlowControl);
                // Each mode key is 109x63 at rightEdge-223, stacked at barTop+4, +68 and +131.
                // UpdateInput rebuilds the same rectangles for click tests, so both places must
                // change together.
                var firstKey = new Rectangle(game.rightEdge - 223, barTop + 4, 109, 63);
                var firstKeyColor = Color.White * barGlowControl;
                // The key for the active mode is drawn at full strength and the others at 60%; a
                // hover then overrides either.
                if (sequencerScreen.Mode != SequencerMode.LoopEditor)
                    firstKeyColor = Color.White * .6f * barGlowControl;
                if (mouseMode && firstKey.Contains(mp))
                    firstKeyColor = dormant;

                if (frames % 100 == 0)
                    Console.WriteLine(firstKeyColor);

                if (frames % 100 == 0)
                    Console.WriteLine(mp);

                spriteBatch.Draw(assets.xmb00, firstKey, firstKeyColor);
                // The prompt glyph sits 50 pixels left of its key. D-pad up/F1 matches the loop
                // editor handling in UpdateInput, as left/F2 and down/F3 match the next two keys.
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 4), 50, XboxButtons.ButtonTypes.DpadUp, "F1", color: sequencerScreen.Mode == SequencerMode.LoopEditor ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);
                var secondKey = new Rectangle(game.rightEdge - 223, barTop + 68, 109, 63);
                var secondKeyColor = (sequencerScreen.Mode == SequencerMode.TriggerFxEditor ? Color.White * barGlowControl : Color.White * .6f * barGlowControl);

                if (mouseMode && secondKey.Contains(mp))
                    secondKeyColor = dormant;

                spriteBatch.Draw(assets.xmb02, secondKey, secondKeyColor);
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 68), 50, XboxButtons.ButtonTypes.DpadLeft, "F2", color: sequencerScreen.Mode == SequencerMode.TriggerFxEditor ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);
                var thirdKey = new Rectangle(game.rightEdge - 223, barTop + 131, 109, 63);
                var thirdKeyColor = (sequencerScreen.Mode == SequencerMode.AutomationEditor ? Color.White * barGlowControl : Color.White * .6f * barGlowControl);

                if (mouseMode && thirdKey.Contains(mp))
                    thirdKeyColor = dormant;

                spriteBatch.Draw(assets.xmb01, thirdKey, thirdKeyColor);
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 223 - 50, barTop + 131), 50, XboxButtons.ButtonTypes.DpadDown, "F3", color: sequencerScreen.Mode == SequencerMode.AutomationEditor ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);
            }
            //// Control bar for automation mode
            if (sequencerScreen.Mode == SequencerMode.AutomationEditor)
            {
                spriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 676 - 70, barTop, 408, barHeight), Color.Black * .5f * barGlowControl);
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 4), 75, XboxButtons.ButtonTypes.YButton, "F12", color: sequencerScreen.CurrentAutomationEdit == 3 ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 332 - 338 - 50, barTop + 68), 75, XboxButtons.ButtonTypes.XButton, "F10", color: sequencerScreen.CurrentAutomationEdit == 2 ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 115 - 338 - 50, barTop + 68), 75, XboxButtons.ButtonTypes.BButton, "F11", color: sequencerScreen.CurrentAutomationEdit == 1 ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);
                DrawingHelper.DrawInputButton(spriteBatch, assets, isGamePad, new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 131), 75, XboxButtons.ButtonTypes.AButton, "F9", color: sequencerScreen.CurrentAutomationEdit == 0 ? Color.White * barGlowControl : Color.White * 0.6f * barGlowControl);

                // Label mapping is 3 Echo, 2 Blue, 1 Red, 0 Volume; each label dims to 60% when
                // its channel is not selected.
                spriteBatch.DrawString(assets.esfont, "Echo", new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 4) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 3 ? Color.Yellow : Color.Yellow * 0.6f, Color.Black * barGlowControl);
                spriteBatch.DrawString(assets.esfont, "Blue", new Vector2(game.rightEdge - 332 - 338 - 50, barTop + 68) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 2 ? Color.Blue : Color.Blue * 0.6f, Color.Black * barGlowControl);
                spriteBatch.DrawString(assets.esfont, "Red", new Vector2(game.rightEdge - 115 - 338 - 50, barTop + 68) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 1 ? Color.Red : Color.Red * 0.6f, Color.Black * barGlowControl);
                spriteBatch.DrawString(assets.esfont, "Volume", new Vector2(game.rightEdge - 223 - 338 - 50, barTop + 131) + new Vector2(80, 25), sequencerScreen.CurrentAutomationEdit == 0 ? Color.Green : Color.Green * 0.6f, Color.Black * barGlowControl);
            }

            // The back square in the bottom-left 30x30 corner is shown only while the mouse is
            // active. It turns green under the cursor, and UpdateInput opens the main menu when it
            // is clicked.
            if (mouseMode)
            {
                var backRect = new Rectangle(0, game.bottomEdge - 30, 30, 30);
                var thirdKeyColor = Color.Purple;
                if (backRect.Contains(mp))
                {
                    thirdKeyColor = Color.Green;
                }

                spriteBatch.Draw(game.pixel, backRect, thirdKeyColor);
            }

            spriteBatch.End("Draw", 115);
            return false;
        }

        /// <summary>
        /// Eases actualTop a quarter of the remaining distance per call, e.g. 0, 50, 87.5, 115.6 on
        /// the way toward 200. Closing from 200 takes 19 calls to drop under one pixel, and only
        /// then does this return true.
        /// </summary>
        public bool Update(GameTime gameTime, Game1 game)
        {
            if (!closeMe)
            {
                actualTop = MathHelper.Lerp(actualTop, 200, 0.25f);
            }
            else
            {
                actualTop = MathHelper.Lerp(actualTop, 0, 0.25f);
                if (actualTop < 1f)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Always returns false; its effects land on closeMe and on the shared SequencerScreen.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            isGamePad = inputState.GamePadActive;
            mouseMode = inputState.MouseActive;
            // Keyboard or gamepad opening: the bar stays only while the LeftShoulder/Tab combo is
            // held, and releasing it closes the bar with no other action.
            if (wasTriggeredViaMouse == false)
            {
                if (!(inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Buttons.LeftShoulder, Key = Keys.Tab })))
                {
                    closeMe = true;
                }
            }
            else
            {
                // A mouse-opened bar closes as soon as input stops being mouse-driven.
                if (mouseMode == false)
                {
                    closeMe = true;
                }
                else
                {
                    mp = inputState.CurrentState.MouseState.Position;

                    var backRect = new Rectangle(0, game.bottomEdge - 30, 30, 30);
                    // Several checks below can fire on one click, and each sets closeMe. The mode
                    // keys only write RequestedMode.
                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                    {
                        if(backRect.Contains(mp))
                        {
                            MainMenu.Open(game, inputState, spriteBatch, sequencerScreen);
                            closeMe = true;
                        }

                        // bottomEdge - 230 is the top of the fully open bar (200 plus the 30-pixel
                        // strip), so a click above it closes the menu.
                        if (mp.Y < game.bottomEdge - 230)
                        {
                            closeMe = true;
                        }

                        // Same rectangles as in Draw, built from the barTop of the last drawn
                        // frame.
                        var firstKey = new Rectangle(game.rightEdge - 223, barTop + 4, 109, 63);
                        if (firstKey.Contains(mp))
                        {
                            sequencerScreen.RequestedMode = SequencerMode.LoopEditor;
                            closeMe = true;
                        }

                        var secondKey = new Rectangle(game.rightEdge - 223, barTop + 68, 109, 63);
                        if (secondKey.Contains(mp))
                        {
                            sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor;
                            closeMe = true;
                        }

                        var thirdKey = new Rectangle(game.rightEdge - 223, barTop + 131, 109, 63);
                        if (thirdKey.Contains(mp))
                        {
                            sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                            // Entering automation mode converts the current selection to
                            // automation positions. The end column is one past SelectEnd.X and the
                            // third value is 0, exactly as on the keyboard path further down.
                            sequencerScreen.xAutomationSelectStart = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectStart.X, (int)sequencerScreen.SelectStart.Y, 0);
                            sequencerScreen.xAutomationSelectEnd = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectEnd.X + 1, (int)sequencerScreen.SelectEnd.Y, 0);
                            
                            closeMe = true;
                        }
                    }
                }
            }

            //// Automation CHANNEL SELECT Kb
            if (sequencerScreen.Mode == SequencerMode.AutomationEditor)
            {

                // Each face button or F key picks a channel and closes the bar; the numbers match
                // the labels drawn in Draw.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.F9 }))
                {
                    sequencerScreen.CurrentAutomationEdit = 0;
                    closeMe = true;
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.Y, Key = Keys.F12 }))
                {
                    sequencerScreen.CurrentAutomationEdit = 3;
                    closeMe = true;
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.B, Key = Keys.F11 }))
                {
                    sequencerScreen.CurrentAutomationEdit = 1;
                    closeMe = true;
                }
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.X, Key = Keys.F10 }))
                {
                    sequencerScreen.CurrentAutomationEdit = 2;
                    closeMe = true;
                }
            }

            // The left stick changes zoom by a fraction of the current zoom, ignoring deflection
            // under 0.1. Example: zoom 1.0, a 1/60 s frame and stick 0.6 give 1.0 + 1.0 × 0.0167 ×
            // 0.6 = 1.01. Y is negated, so pushing up lowers VerticalZoom.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) > 0.1f)
            {
                var zoomFactor = sequencerScreen.VerticalZoom * gameTime.ElapsedGameTime.TotalSeconds * -inputState.CurrentState.GamePadState.ThumbSticks.Left.Y;
                sequencerScreen.VerticalZoom = (float)(sequencerScreen.VerticalZoom + (zoomFactor));
            }

            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.X) > 0.1f)
            {
                var zoomFactor = sequencerScreen.HorizontalZoom * gameTime.ElapsedGameTime.TotalSeconds * inputState.CurrentState.GamePadState.ThumbSticks.Left.X;
                sequencerScreen.HorizontalZoom = (float)(sequencerScreen.HorizontalZoom + (zoomFactor));
            }

            // The right stick moves cursor and scroll together by the truncated product of
            // deflection and 1.6. Deflections under 0.625 therefore move nothing, and a full push
            // moves one unit per update; pushing up lowers both Y values.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
            {
                sequencerScreen.CursY -= (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 1.6f);
                sequencerScreen.YScrollOffset -= (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 1.6f);
            }

            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.X) > 0.1f)
            {
                sequencerScreen.CursX += (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.X * 1.6f);
                sequencerScreen.XScrollOffset += (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.X * 1.6f);

                // Only the X values are clamped at zero; the Y values are left unclamped here.
                if (sequencerScreen.XScrollOffset < 0) sequencerScreen.XScrollOffset = 0;
                if (sequencerScreen.CursX < 0) sequencerScreen.CursX = 0;

            }
            
            // If all movement buttons/keys have been released...
            if (inputState.CursorRight == false && inputState.CursorDown == false && inputState.CursorLeft == false && inputState.CursorUp == false)
            {
                hasReleased = true;
            }
            // Left/F2, Up/F1 and Down/F3 request the trigger FX, loop and automation editors, and
            // the F keys also wait for hasReleased. If several fire in one update, the last check
            // in this order wins.
            if (sequencerScreen.Mode != SequencerMode.Sequencer)
            {

                if (hasReleased == true)
                {
                    if (inputState.CursorLeft == true || inputState.IsKeyboardKeyJustPressed(Keys.F2))
                    {
                        sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor;
                        closeMe = true;
                    }
                    // MODE: LOOP EDITOR -- F1/D-PadUp
                    if (inputState.CursorUp == true || inputState.IsKeyboardKeyJustPressed(Keys.F1))
                    {
                        sequencerScreen.RequestedMode = SequencerMode.LoopEditor;
                        closeMe = true;
                    }

                    //// MODE: AUTOMATION MODE: START THE MODE!
                    if (inputState.CursorDown == true || inputState.IsKeyboardKeyJustPressed(Keys.F3))
                    {
                        sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
                        sequencerScreen.xAutomationSelectStart = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectStart.X, (int)sequencerScreen.SelectStart.Y,0);
                        sequencerScreen.xAutomationSelectEnd = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectEnd.X + 1, (int)sequencerScreen.SelectEnd.Y, 0);
                        
                        closeMe = true;
                    }
                }
            }
            return false;
        }

    }
}
