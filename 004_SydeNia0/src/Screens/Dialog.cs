/*
 * Shows a modal box with a title, body text, an Okay button, an optional Cancel button and, when
 * StringOkayAction is set, a one-line text field. Focus is either on the text field or on the
 * button row: cursor up and down switch it, and hovering the mouse over the button strip moves it
 * to the buttons. Typed characters arrive through the window's TextInput event into keyBuffer, and
 * UpdateInput splices them into textEntry at cursorPos. Arrows, Backspace and Enter are read by
 * comparing keyboard snapshots between calls. Draw recomputes the centred dialogRectangle that
 * UpdateInput hit-tests against, and UpdateInput returns true once ClickOkay or ClickCancel has
 * set closeMe.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BriroLin;
using System;
using System.Collections.Generic;
using System.Linq;
using selbevex;

namespace dorvezo.Screens
{
    public class DialogScreen : IInputableScreen
    {
        bool closeMe;
        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        DialogParams dialogParams;
        /// <summary>
        /// okSelected picks which button confirm acts on from keyboard or pad. cancelSelected is
        /// set only by mouse hover over Cancel.
        /// </summary>
        bool okSelected = false;
        bool cancelSelected = false;

        string textEntry;
        KeyboardState previousKSState;
        /// <summary>
        /// Insertion index into textEntry, kept between 0 and textEntry.Length.
        /// </summary>
        int cursorPos = 0;
        Rectangle dialogRectangle;
        bool mouseActive;
        /// <summary>
        /// True when focus is on the button row, false when it is on the text field.
        /// </summary>
        bool buttonsActive = true;
        List<Keys> CachedKeys;

        public DialogScreen(ExtendedSpriteBatch spriteBatch,Game1 game, DialogParams dialogParams)
        {
            this.spriteBatch = spriteBatch;
            this.assets = game.Assets;
            this.dialogParams = dialogParams;
            // A null StringStarter becomes an empty string, so the Substring calls below work on a
            // non-null value. A non-blank starter puts the cursor after its last character.
            this.textEntry = dialogParams.StringStarter ?? "";
            if (!string.IsNullOrWhiteSpace(textEntry))
            {
                cursorPos = textEntry.Length;
            }

            // Text-entry dialogs open with focus on the field and subscribe to the window's text
            // input.
            if (dialogParams.StringOkayAction != null)
            {
                buttonsActive = false;
                game.Window.TextInput += Window_TextInput;
            }
            CachedKeys = Enum.GetValues(typeof(Keys)).Cast<Keys>().ToList();
            // Seeds the previous snapshot with keys already held when the dialog opens, so a held
            // Enter is not read as a new press.
            previousKSState = Keyboard.GetState();
        }

        string keyBuffer = "";
        /// <summary>
        /// Trim turns a whitespace character into an empty string, so only characters that are
        /// neither control nor whitespace grow keyBuffer. UpdateInput drains the buffer.
        /// </summary>
        private void Window_TextInput(object sender, TextInputEventArgs args)
        {
            Keys k = args.Key;
            char character = args.Character;
            var ch = character.ToString().Trim();

            if (!char.IsControl(character))
            {
                keyBuffer += ch;
            }

            System.Diagnostics.Debug.WriteLine($"{k} - {character.ToString()}-> '{keyBuffer}' ({keyBuffer.Length})");
            
        }

        public class DialogParams
        {
            public string Title;
            public string Body;
            public string StringPlaceHolder;
            public string StringStarter;
            public Action OkayAction;
            public Action<string> StringOkayAction;
            public Action CancelAction;
            
        }
        public bool Draw(GameTime gameTime, Game1 game)
        {
            // Centred 940x450 panel, recomputed every frame and reused by UpdateInput for mouse
            // hit tests.
            dialogRectangle = new Rectangle(game.rightEdge / 2 - 470, game.bottomEdge / 2 - 225, 940, 450);
            spriteBatch.Begin("Draw",88);
            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * .8f);

            spriteBatch.Draw(game.pixel, dialogRectangle, Color.White * .8f);
            spriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.X, dialogRectangle.Y, dialogRectangle.Width, 45), Color.Purple * .8f);
            spriteBatch.DrawString(assets.largeText, dialogParams.Title, new Vector2(dialogRectangle.X+12, dialogRectangle.Y+2), Color.White);
            spriteBatch.DrawString(assets.textule, dialogParams.Body, new Vector2(dialogRectangle.X + 12, dialogRectangle.Y + 65), Color.Black);
            spriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.X, dialogRectangle.Bottom-90, dialogRectangle.Width, 90), Color.Black * .6f);
            int movingOver = 0;
            // The bright button is the one confirm would press. In mouse mode Cancel is bright
            // only while hovered, and with focus in the text field both buttons are dim.
            float opacOkay = okSelected ? .9f : .2f;
            float opacCancel = !okSelected ? .9f : .2f;
            if (mouseActive)
            {
                if (!cancelSelected)
                {
                    opacCancel = .2f;
                }
            }

            if (!buttonsActive)
            {
                opacOkay = .2f;
                opacCancel = .2f;
            }

            if (dialogParams.CancelAction != null)
            {
                // Cancel takes the right slot, one fifth of the width (188 pixels), 10 pixels from
                // the edge. Its label is centred by subtracting half the measured text width from
                // the slot centre. When Cancel is present, Okay shifts left by 188 + 20 = 208
                // pixels.
                spriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.Right - 10 - dialogRectangle.Width / 5, dialogRectangle.Bottom-80, dialogRectangle.Width / 5, 70), Color.Red * opacCancel);
                spriteBatch.DrawString(assets.textule, "Cancel", new Vector2(dialogRectangle.Right - 10 - dialogRectangle.Width / 10 - assets.textule.MeasureString("Cancel").X / 2, dialogRectangle.Bottom-60), Color.White*opacCancel);
                movingOver = dialogRectangle.Width / 5 + 20;
            }
            spriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.Right - 10 - dialogRectangle.Width / 5-movingOver, dialogRectangle.Bottom - 80, dialogRectangle.Width / 5, 70), Color.Green * opacOkay);
            spriteBatch.DrawString(assets.textule, "Okay", new Vector2(dialogRectangle.Right - 10 - movingOver - dialogRectangle.Width / 10 - assets.textule.MeasureString("Okay").X / 2, dialogRectangle.Bottom - 60), Color.White * opacOkay);

            if (!buttonsActive)
            {
                // A white wash covers the button strip while the text field has focus.
                spriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.X, dialogRectangle.Bottom - 90, dialogRectangle.Width, 90), Color.White * .5f);
            }

            if (dialogParams.StringOkayAction != null)
            {
                spriteBatch.DrawBox(new Rectangle(dialogRectangle.X + 30, dialogRectangle.Y + dialogRectangle.Height / 2, dialogRectangle.Width - 60, 55) ,Color.Black);
                if (!buttonsActive)
                {
                    // Two green outlines, 1 and 2 pixels outside the black box, mark the focused
                    // field.
                    spriteBatch.DrawBox(new Rectangle(dialogRectangle.X + 29, dialogRectangle.Y + dialogRectangle.Height / 2 - 1, dialogRectangle.Width - 58, 57), Color.Green);
                    spriteBatch.DrawBox(new Rectangle(dialogRectangle.X + 28, dialogRectangle.Y + dialogRectangle.Height / 2 - 2, dialogRectangle.Width - 56, 59), Color.Green);
                }
                if (string.IsNullOrWhiteSpace(textEntry))
                {
                    if (!string.IsNullOrWhiteSpace(dialogParams.StringPlaceHolder))
                        spriteBatch.DrawString(assets.TextEntryFont, dialogParams.StringPlaceHolder, new Vector2(dialogRectangle.X + 30, dialogRectangle.Y + dialogRectangle.Height / 2)+new Vector2(5,13), Color.Black*.5f);
                }
                else
                {
                    spriteBatch.DrawString(assets.TextEntryFont, textEntry, new Vector2(dialogRectangle.X + 30, dialogRectangle.Y + dialogRectangle.Height / 2)+new Vector2(5,13), Color.Black);
                }

                // The cursor blinks on whole clock seconds but stays visible for a second after
                // any edit or cursor move recorded in lastPress. Its x position is the measured
                // width of the text before cursorPos.
                if(DateTime.Now.Second%2==0 || (DateTime.Now-lastPress).TotalMilliseconds < 1000)
                {
                    Rectangle cursor = new Rectangle(dialogRectangle.X + 35 + (int)assets.TextEntryFont.MeasureString(textEntry.Substring(0, cursorPos)).X, dialogRectangle.Y+ dialogRectangle.Height / 2 +8,1,40);
                    spriteBatch.Draw(game.pixel, cursor, Color.Black);
                }
            }
            
            spriteBatch.End("Draw",160);
            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {
            // Without a text field the buttons always have focus, which undoes the CursorUp switch
            // on the next Update.
            if (dialogParams.StringOkayAction == null)
            {
                buttonsActive = true;
            }
            return false;
        }
        
        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            mouseActive = inputState.MouseActive;
            // The hit test uses the dialogRectangle from the last Draw, which is an empty
            // rectangle before any Draw. Selection is cleared on each call, so moving off the
            // buttons deselects both, and entering the 90-pixel strip gives the buttons focus.
            if (inputState.MouseActive)
            {
                okSelected = false;
                cancelSelected = false;
                if (new Rectangle(dialogRectangle.X, dialogRectangle.Bottom - 90, dialogRectangle.Width, 90).Contains(inputState.CurrentState.MouseState.Position))
                {
                    buttonsActive = true;
                    okSelected = false;
                    cancelSelected = false;
                    int movingOver = 0;

                    if (dialogParams.CancelAction != null)
                    {
                        if (new Rectangle(dialogRectangle.Right - 10 - dialogRectangle.Width / 5, dialogRectangle.Bottom - 80, dialogRectangle.Width / 5, 70).Contains(inputState.CurrentState.MouseState.Position))
                        {
                            okSelected = false;
                            cancelSelected = true;
                        }
                        movingOver = dialogRectangle.Width / 5 + 20;
                    }

                    // The Okay rectangle matches the one in Draw, shifted by movingOver when
                    // Cancel exists.
                    if (new Rectangle(dialogRectangle.Right - 10 - dialogRectangle.Width / 5 - movingOver, dialogRectangle.Bottom - 80, dialogRectangle.Width / 5, 70).Contains(inputState.CurrentState.MouseState.Position))
                    {
                        okSelected = true;
                    }
                }
            }

            if (buttonsActive)
            {
                // Left selects Okay and Right selects Cancel, matching their order on screen. Up
                // hands focus to the text field, and Update undoes this when there is no field.
                if (inputState.CursorLeft)
                {
                    okSelected = true;
                }

                if (inputState.CursorRight)
                {
                    okSelected = false;
                }


                if (inputState.CursorUp)
                {
                    buttonsActive = false;
                }

                // With nothing selected, confirm runs Cancel from keyboard or pad, but from the
                // mouse only when the pointer is on Cancel. With no CancelAction it does nothing.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key=Keys.Enter,  MouseButton = MouseButtons.LeftMouse }))
                {
                    if (okSelected)
                    {
                        ClickOkay();
                    }
                    else
                    {
                        if (dialogParams.CancelAction != null)
                        {
                            if (!mouseActive)
                            {
                                ClickCancel();
                            }
                            else if (cancelSelected)
                            {
                                ClickCancel();
                            }
                        }

                    }
                }
            }

            else
            {
                if(inputState.CursorDown)
                {
                    buttonsActive = true;
                }

                if (dialogParams.StringOkayAction != null)
                {
                    // Cursor moves record lastPress so the cursor stays visible.
                    if (inputState.CursorLeft)
                    {
                        cursorPos = Math.Max(0, cursorPos - 1);
                        lastPress = DateTime.Now;
                    }

                    if (inputState.CursorRight)
                    {
                        cursorPos = Math.Min(textEntry.Length, cursorPos + 1);
                        lastPress = DateTime.Now;
                    }
                }
            }

            if (dialogParams.StringOkayAction != null)
            {

                var kbstate = Keyboard.GetState();

                // Pending typed text is inserted at the cursor, and the cursor moves past it: text
                // "ac" with cursorPos 1 and buffer "b" becomes "abc" with cursorPos 2.
                if (!string.IsNullOrWhiteSpace(keyBuffer))
                {
                    textEntry = textEntry.Substring(0, cursorPos) + keyBuffer + textEntry.Substring(cursorPos);
                    cursorPos += keyBuffer.Length;
                    keyBuffer = "";
                    lastPress = DateTime.Now;
                }

                // Keys that are down now but were up in the previous snapshot, meaning new presses
                // this call.
                var KeyPressed = kbstate.GetPressedKeys().Where(x => previousKSState.IsKeyUp(x)).ToList();
                foreach (var k in KeyPressed)
                {
                    switch (k)
                    {
                        case Keys.Left:
                            cursorPos = Math.Max(0, cursorPos-1);
                            break;
                        case Keys.Right:
                            cursorPos = Math.Min(textEntry.Length, cursorPos + 1);
                            break;
                        // Backspace removes the character before the cursor and does nothing at
                        // position 0.
                        case Keys.Back:
                            if (cursorPos > 0)
                            {
                                textEntry = textEntry.Substring(0, cursorPos - 1) + textEntry.Substring(cursorPos);
                                cursorPos--;
                            }
                                break;
                        case Keys.Enter:
                            // Enter confirms only from the text field. With button focus the combo
                            // check above has already handled it, and closeMe prevents a second
                            // call.
                            if (!buttonsActive && !closeMe)
                            {
                                ClickOkay();
                            }
                            break;
                        default:
                            System.Diagnostics.Debug.WriteLine(k);

                            break;

                    }
                }
                if (KeyPressed.Any()) { lastPress = DateTime.Now; }
                

                // Updated only for text dialogs, since only this block reads it.
                previousKSState = kbstate;
            }
            
            return closeMe;
        }


        /// <summary>
        /// Invokes CancelAction if it is set, then marks the dialog to close.
        /// </summary>
        private void ClickCancel()
        {
            dialogParams.CancelAction?.Invoke();
            this.closeMe = true;
        }

        /// <summary>
        /// MinValue keeps the cursor's steady-display window in the past until the first edit.
        /// </summary>
        DateTime lastPress = DateTime.MinValue;

        /// <summary>
        /// Text dialogs pass the entered text to StringOkayAction and skip OkayAction. Otherwise
        /// OkayAction runs if it is set. Either way UpdateInput returns true from then on.
        /// </summary>
        public void ClickOkay()
        {
            if (dialogParams.StringOkayAction != null)
            {
                dialogParams.StringOkayAction(textEntry);
            }
            else
            {
                dialogParams.OkayAction?.Invoke();
            }

            this.closeMe = true;
        }
    }

    
}
