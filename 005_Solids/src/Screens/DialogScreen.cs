/*
 * Shows a modal dialog over the game: it dims the screen and draws a titled panel holding body
 * text or a three-page controls table, an optional image, an optional one-line text field and
 * Okay/Cancel buttons. Draw builds its render targets once, on the first call, and recomputes the
 * layout on every call. It stores the panel and button rectangles in fields that UpdateInput uses
 * for mouse hit tests, so input is always tested against the last drawn layout. Typed characters
 * arrive through the window's TextInput event into a buffer, and UpdateInput merges that buffer
 * into the entry text at the caret. UpdateInput returns true once ClickOkay or ClickCancel has set
 * the close flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selbevex.Helpers;
using selbevex.Screens.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static Xbox360Game4.XboxButtons;
using GameTime = Microsoft.Xna.Framework.GameTime;

namespace selbevex.Screens
{
    public class DialogScreen : IInputableScreen
    {
        /// <summary>
        /// Caret index into textEntry, kept between 0 and textEntry.Length; the constructor places
        /// it after any starting text.
        /// </summary>
        private int cursorPos = 0;
        /// <summary>
        /// True when focus is on the Okay/Cancel row and false when it is on the text field. Update
        /// sets it back to true on every call for dialogs without a StringOkayAction.
        /// </summary>
        private bool buttonsActive = true;

        /// <summary>
        /// Divisor for the background render target: BodyImage is drawn at 1/29 of its size and
        /// later stretched over the panel, so a 1160-pixel-tall image becomes a 40-pixel-tall
        /// target and loses its fine detail.
        /// </summary>
        private const int blurFactor = 29;
        /// <summary>
        /// Printable characters received by Window_TextInput since the last UpdateInput; that
        /// method inserts them at the caret and empties the buffer.
        /// </summary>
        private string keyBuffer = "";
        /// <summary>
        /// Keys whose TextInput character was a control character; UpdateInput takes a snapshot,
        /// clears the list and acts on Left, Right, Back and Enter.
        /// </summary>
        public List<Keys> pressedCtrlKeys = new List<Keys>();

        /// <summary>
        /// Body content rendered once: either the wrapped body text or the gamepad page of the
        /// controls table. Its Height decides whether the body scrolls.
        /// </summary>
        private RenderTarget2D bodyTextTexture;

        /// <summary>
        /// Keyboard and mouse pages of the controls table. They stay null for plain-text dialogs,
        /// and a null bodyTextTexture2 is what turns off the page cross-fade.
        /// </summary>
        private RenderTarget2D bodyTextTexture2;
        private RenderTarget2D bodyTextTexture3;

        /// <summary>
        /// Either the caller's BackgroundImage or a downscaled copy of BodyImage built in Draw. It
        /// is drawn only when UseBodyImageAsBackground is set and BodyImage is not null.
        /// </summary>
        private Texture2D backgroundImageBlurred;
        /// <summary>
        /// Set by ClickOkay or ClickCancel; UpdateInput returns it so the caller knows to close the
        /// dialog.
        /// </summary>
        private bool closeMe;
        /// <summary>
        /// okSelected chooses which button the confirm input triggers. cancelSelected is set only
        /// while the mouse hovers Cancel, which stops a mouse click elsewhere from cancelling.
        /// </summary>
        private bool okSelected;
        private bool cancelSelected;

        /// <summary>
        /// Opacities of the three controls pages. Draw moves each 10% of the way toward 1 or 0 per
        /// frame, so pages cross-fade instead of switching: from 0 the value goes to 0.1, 0.19,
        /// 0.271.
        /// </summary>
        private float alpha1 = 1F;
        private float alpha2 = 0F;
        private float alpha3 = 0F;

        /// <summary>
        /// Text in the entry field; the constructor replaces a null StringStarter with an empty
        /// string, so this is never null.
        /// </summary>
        private string textEntry;
        private readonly Assets assets;

        /// <summary>
        /// Caller-supplied settings. Which of StringOkayAction, OkayActionWithPosition and
        /// OkayAction is set decides what Okay does, and a non-null CancelAction is what adds the
        /// Cancel button.
        /// </summary>
        public class DialogParams
        {
            public string Title;
            public string Body;
            public string StringPlaceHolder;
            public string StringStarter;
            public Action OkayAction;
            public Action<Vector2> OkayActionWithPosition;
            public Action<string> StringOkayAction;
            public Action CancelAction;
            public Texture2D BodyImage;
            public string OkayText;
            public string CancelText;
            public bool UseBodyImageAsBackground;

            /// <summary>
            /// Optional cap on the body image height, as a percent of absoluteMaxHeight in Draw; 0
            /// or less means no cap.
            /// </summary>
            public float BodyImageHeightPercentage { get; set; }

            public Texture2D BackgroundImage { get; set; }

            /// <summary>
            /// Rows of the controls table. Entry 0 is never drawn because its row holds the page
            /// heading, and a non-empty list replaces Body as the dialog content.
            /// </summary>
            public List<MenuActions.ControlsData> ControlsList { get; set; }

            /// <summary>
            /// When false, Okay runs its action but leaves the dialog open.
            /// </summary>
            public bool CloseOnOkay { get; set; } = true;
        }

        DialogParams dialogParams;

        /// <summary>
        /// Copies the assets and settings. With a StringOkayAction, focus starts in the text field
        /// and the window's TextInput event is hooked so typing reaches keyBuffer.
        /// </summary>
        public DialogScreen(SelbevexCoreGame game, DialogParams dialogParams)
        {
            assets = game.Assets;
            this.dialogParams = dialogParams;
            textEntry = dialogParams.StringStarter ?? "";
            // Starting text that is only whitespace leaves the caret at 0.
            if(!string.IsNullOrWhiteSpace(textEntry))
            {
                cursorPos = textEntry.Length;
            }

            if(dialogParams.StringOkayAction != null)
            {
                buttonsActive = false;
                game.Window.TextInput += Window_TextInput;
            }

            if (dialogParams.BackgroundImage != null)
                backgroundImageBlurred = dialogParams.BackgroundImage;

            CachedKeys = Enum.GetValues(typeof(Keys)).Cast<Keys>().ToList();
            previousKSState = Keyboard.GetState();

            System.Diagnostics.Debug.WriteLine("Dialog created");
        }

        /// <summary>
        /// Runs from the window's TextInput event, separately from UpdateInput. It only queues
        /// input: control characters by their Keys value, everything else as text, so all editing
        /// happens in UpdateInput.
        /// </summary>
        private void Window_TextInput(object sender, Microsoft.Xna.Framework.TextInputEventArgs args)
        {
            var key = args.Key;
            var character = args.Character;
            var newCharString = character.ToString();
            if (char.IsControl(character))
            {
                pressedCtrlKeys.Add(key);
            }
            else
            {
                keyBuffer += newCharString;
            }
            System.Diagnostics.Debug.WriteLine(($"{key} - {character}-> '{keyBuffer}' ({keyBuffer.Length})"));
        }

        public bool IsActive { get; set; }

        /// <summary>
        /// Renders the dialog and returns false. The first call builds the render targets. Every
        /// call recomputes the image size, text window height, dialog rectangle and button
        /// rectangles into fields that UpdateInput reads, so input handled before the first Draw is
        /// tested against empty rectangles.
        /// </summary>
        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            var surfaceFormat = SurfaceFormat.Color;

            if(backgroundImageBlurred == null && dialogParams.UseBodyImageAsBackground && dialogParams.BodyImage != null)
            {
                // Integer division sizes the target: a 1880x1160 image gives a 64x40 target.
                backgroundImageBlurred = new RenderTarget2D(game.GraphicsDevice, dialogParams.BodyImage.Width / blurFactor, dialogParams.BodyImage.Height / blurFactor, false, surfaceFormat, DepthFormat.Depth16);
                
                // Drawing goes into the target until SetRenderTarget(null) restores the back
                // buffer, which must happen before the dialog itself is drawn.
                game.GraphicsDevice.SetRenderTarget((RenderTarget2D)backgroundImageBlurred);
                game.GraphicsDevice.Clear(Color.Transparent);

                Solids.SpriteBatchManager.StartBatch();
                Solids.SpriteBatchManager.SpriteBatch.Draw(dialogParams.BodyImage, new Rectangle(0,0,backgroundImageBlurred.Width,backgroundImageBlurred.Height), Color.White);

                Solids.SpriteBatchManager.EndBatch();
                game.GraphicsDevice.SetRenderTarget(null);
            }
            // Content textures are built only once, so changes to Body or ControlsList after the
            // first Draw are not shown.
            if (bodyTextTexture == null)
            {
                if (dialogParams.ControlsList != null && dialogParams.ControlsList.Count > 0)
                {
                    // The stripe toggle is shared by all three passes and is not reset between
                    // pages.
                    bool odd = true;
                    // Pass j renders page j: 0 for gamepad, 1 for keyboard, 2 for mouse. Each page
                    // is 940 wide with a 100-pixel row per list entry, so 6 entries give a
                    // 600-pixel-tall texture.
                    for (int j = 0; j < 3; j++)
                    {
                        var height = 100;
                        if (j == 0)
                        {
                            bodyTextTexture = new RenderTarget2D(
                                   game.GraphicsDevice,
                                   940, height * dialogParams.ControlsList.Count,
                                   false, surfaceFormat, DepthFormat.Depth16);
                            
                            game.GraphicsDevice.SetRenderTarget(bodyTextTexture);
                        }
                        if (j == 1)
                        {
                            bodyTextTexture2 = new RenderTarget2D(
                                   game.GraphicsDevice,
                                   940, height * dialogParams.ControlsList.Count,
                                   false, surfaceFormat, DepthFormat.Depth16);
                            
                            game.GraphicsDevice.SetRenderTarget(bodyTextTexture2);
                        }
                        if (j == 2)
                        {
                            bodyTextTexture3 = new RenderTarget2D(
                                   game.GraphicsDevice,
                                   940, height * dialogParams.ControlsList.Count,
                                   false, surfaceFormat, DepthFormat.Depth16);
                            game.GraphicsDevice.SetRenderTarget(bodyTextTexture3);
                        }
                        game.GraphicsDevice.Clear(Color.Transparent);

                        Solids.SpriteBatchManager.StartBatch();

                        if (j==0)
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, "Gamepad", Vector2.One, Color.Black);
                        if (j == 1)
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, "Keyboard", Vector2.One, Color.Black);
                        if(j==2)
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, "Mouse", Vector2.One, Color.Black);

                        // Row i sits at y = 100 * i; starting at 1 leaves row 0 to the heading
                        // drawn above.
                        for (int i = 1; i < dialogParams.ControlsList.Count; i++)
                        {
                            // Every second row gets a half-transparent black stripe.
                            odd = !odd;
                            if (odd)
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, height * i, 940, height), Color.Black * 0.5f);

                            var x = dialogParams.ControlsList[i];

                            Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                assets.esfont, 
                                x.Action, 
                                new Vector2(10f, i * height + 4), Color.Black);

                            if (j == 0)
                            {
                                // Horizontal offset that places a hold button and the press button
                                // side by side. The X of the size returned by DrawInputButton plus
                                // a 4-pixel gap pushes the next button right.
                                int nextButtonOffset = 0;
                                if (!string.IsNullOrWhiteSpace(x.GPHold))
                                {
                                    // The string must match a ButtonTypes member name, since
                                    // Enum.Parse throws otherwise.
                                    ButtonTypes buttonType = (ButtonTypes)Enum.Parse(typeof(ButtonTypes), x.GPHold);

                                    nextButtonOffset += 4 +
                                        (int)Helpers.DrawingHelper.DrawInputButton(game.Assets, true,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 64,
                                    buttonType, "", Color.White, true).X; ;
                                }
                                if (!string.IsNullOrWhiteSpace(x.GPPress))
                                {
                                    ButtonTypes buttonType = (ButtonTypes)Enum.Parse(typeof(ButtonTypes), x.GPPress);

                                    Helpers.DrawingHelper.DrawInputButton(game.Assets, true,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 64,
                                    buttonType, "", Color.White, false);
                                }
                            }
                            if (j == 1)
                            {
                                // Keyboard entries pass no ButtonTypes and give the key label as
                                // text, drawn at size 48. Up to three labels are chained by the
                                // same offset.
                                int nextButtonOffset = 0;
                                if (!string.IsNullOrWhiteSpace(x.KBHold))
                                {
                                     nextButtonOffset += 4 +
                                        (int)Helpers.DrawingHelper.DrawInputButton(game.Assets, false,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 48,
                                        null, x.KBHold, Color.White, true).X; ;
                                }
                                if (!string.IsNullOrWhiteSpace(x.KBHold2))
                                {
                                     nextButtonOffset += 4 +
                                        (int)Helpers.DrawingHelper.DrawInputButton(game.Assets, false,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 48,
                                        null, x.KBHold2, Color.White, true).X; ;
                                }
                                if (!string.IsNullOrWhiteSpace(x.KBPress))
                                {
                                    nextButtonOffset +=
                                        (int)Helpers.DrawingHelper.DrawInputButton(game.Assets, false,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 48,
                                        null, x.KBPress, Color.White, false).X;
                                }
                            }
                            if (j == 2)
                            {
                                int nextButtonOffset = 0;
                                if (!string.IsNullOrWhiteSpace(x.MSHold))
                                {
                                    // Mouse entries also pass a null ButtonTypes, so MSHold and
                                    // MSPress are drawn as text labels the way keyboard keys are.
                                    ButtonTypes? buttonType = null;

                                    nextButtonOffset += 4 +
                                        (int)Helpers.DrawingHelper.DrawInputButton(game.Assets, false,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 48,
                                        buttonType, x.MSHold, Color.White, true).X; ;
                                }
                                if (!string.IsNullOrWhiteSpace(x.MSPress))
                                {
                                    ButtonTypes? buttonType = null;

                                    Helpers.DrawingHelper.DrawInputButton(game.Assets, false,
                                        new Vector2(280 + nextButtonOffset, height * i + 12), 48,
                                        buttonType, x.MSPress, Color.White, false);
                                }
                            }


                            // The description column starts at x 520 and is wrapped to 400 pixels,
                            // so it clears the button column that starts at 280.
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                assets.esfont, 
                                Helpers.DrawingHelper.WordWrap(x.Desc, assets.esfont, 400),
                                new Vector2(520, i * height + 4), Color.Black);

                        }
                        Solids.SpriteBatchManager.EndBatch();

                        game.GraphicsDevice.SetRenderTarget(null);
                    }
                }
                else
                {
                    // The plain body is wrapped to 900 pixels. The target is sized to the measured
                    // text plus 1 pixel each way, because the (int) cast drops the fractional part
                    // of the measurement.
                    var wrappedText = Helpers.DrawingHelper.WordWrap(dialogParams.Body, assets.esfont, 900);
                    var measurement = assets.esfont.MeasureString(wrappedText);

                    bodyTextTexture = new RenderTarget2D(
                        game.GraphicsDevice,
                        (int)measurement.X+1, (int)measurement.Y + 1, 
                        false, SurfaceFormat.Color, DepthFormat.Depth16);

                    game.GraphicsDevice.SetRenderTarget(bodyTextTexture);
                    game.GraphicsDevice.Clear(Color.Transparent);

                    Solids.SpriteBatchManager.StartBatch();

                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, wrappedText, Vector2.Zero, Color.Black);

                    Solids.SpriteBatchManager.EndBatch();
                    game.GraphicsDevice.SetRenderTarget(null);
                }
            }

            // The visible body height starts as the full texture height, capped at bottomEdge -
            // 135; a bottom edge of 1080 caps it at 945.
            bodyTextWindowHeight = bodyTextTexture.Height;
            if(bodyTextWindowHeight > game.bottomEdge - 135)
            {
                bodyTextWindowHeight = game.bottomEdge - 135;
            }

            Vector2 bodyTextureSize = new Vector2(bodyTextTexture.Width, bodyTextWindowHeight);

            var bodyTextHeight = 0;
            int bodyTextWidth = 0;

            // Despite their names, bodyTextHeight and bodyTextWidth hold the body image's display
            // size from here on. Without an image they stay 0, so the text starts right under the
            // title bar.
            if(dialogParams.BodyImage != null)
            {
                //check to see if the bodyTextSize + bodyimage is too large 
                bodyTextHeight = dialogParams.BodyImage.Height;
                bodyTextWidth = dialogParams.BodyImage.Width;

                // Height over width, used to keep the aspect ratio at each resize below.
                float ratio = (float)bodyTextHeight / bodyTextWidth;


                // The image and text together must fit this height; a bottom edge of 1080 gives
                // 620.
                int absoluteMaxHeight = game.bottomEdge - 460;
                

                if (bodyTextHeight + bodyTextureSize.Y > absoluteMaxHeight)
                {
                    // Example: an 800x600 image with 200 pixels of text exceeds 620, so the image
                    // becomes 420 tall and 420 / 0.75 = 560 wide.
                    int hc = absoluteMaxHeight - (int)bodyTextureSize.Y;
                    bodyTextHeight = hc;
                    bodyTextWidth = (int)(hc / ratio);
                }
                // With 50%, the cap is 620 * 0.5 = 310, so the 420-tall image above becomes 310
                // tall and 413 wide.
                if (dialogParams.BodyImageHeightPercentage > 0f)
                {
                    if (bodyTextHeight > absoluteMaxHeight * (dialogParams.BodyImageHeightPercentage / 100f))
                    {
                        bodyTextHeight = (int)(absoluteMaxHeight * (dialogParams.BodyImageHeightPercentage / 100f));
                        bodyTextWidth = (int)(bodyTextHeight / ratio);
                    }
                }
                // A 1200x600 image (ratio 0.5) becomes 900x450.
                if (bodyTextWidth > 940)
                {
                    //make sure the width of the image doesn't exceed our dialog
                    bodyTextWidth = 900;
                    bodyTextHeight = (int)(bodyTextWidth * ratio);
                }

                // The 128-pixel minimum is applied last, so it overrides the caps above, and the
                // width follows the ratio.
                if (bodyTextHeight < 128)
                {
                    bodyTextHeight = 128;
                    bodyTextWidth = (int)(bodyTextHeight / ratio);
                }

                // The text window then shrinks so the image, the text and 285 pixels of chrome fit
                // within bottomEdge.
                if (bodyTextWindowHeight > game.bottomEdge - 285 - bodyTextHeight)
                {
                    bodyTextWindowHeight = game.bottomEdge - 285 - bodyTextHeight;
                }
            }
            
            // The dialog holds the text window, the image and 160 pixels for the title, buttons
            // and margins, and is at least 450 tall.
            var dialogHeight = Math.Max(450, bodyTextWindowHeight + 160 + bodyTextHeight);

            // Centred and 940 wide: with rightEdge 1920, bottomEdge 1080 and height 600 the panel
            // sits at (490, 240).
            dialogRectangle = new Rectangle((game.rightEdge / 2) - 470, (game.bottomEdge / 2) - (dialogHeight / 2), 940,dialogHeight);

            if (game.UserSettings.FullScreenDialogs)
            {
                dialogRectangle = new Rectangle(0, 0, game.rightEdge, game.bottomEdge);
            }

            // Keeps a 40-pixel margin at the top and bottom. A full-screen rectangle starts at Y
            // 0, so it is also replaced here, by a 940-wide one at X 0.
            if (dialogRectangle.Y < 40 || dialogRectangle.Bottom > game.bottomEdge-40)
                dialogRectangle = new Rectangle(dialogRectangle.X, 40, 940, game.bottomEdge-80);

            // The final text window is the panel height minus the 90-pixel button bar, the
            // 45-pixel title bar, a 20-pixel gap and the image height; 45 + 20 is the 65-pixel
            // offset at which the text is drawn below.
            bodyTextWindowHeight = (dialogRectangle.Height - 90 - 45-20 - bodyTextHeight);

            Solids.SpriteBatchManager.StartBatch();
            // Darkens the whole screen to 90% black behind the dialog.
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0,0,game.rightEdge, game.bottomEdge),Color.Black*0.9f);

            if (dialogParams.UseBodyImageAsBackground && dialogParams.BodyImage != null)
            {
                
                // Works out the part of BodyImage to show. If the image scaled to 940 wide would
                // be taller than the panel, the crop is recomputed from the panel's
                // height-to-width ratio, keeping either the full image height or the full width.
                float ratio = (float)dialogParams.BodyImage.Height / (float)dialogParams.BodyImage.Width;
                int bwidth = 940;
                int theight = (int)(bwidth * ratio);
                int ucutX = dialogParams.BodyImage.Width;
                int ucutY = dialogParams.BodyImage.Height;
                
                if (theight > dialogRectangle.Height)
                {
                    theight = dialogRectangle.Height;
                    bwidth = theight / theight;
                    ucutX = dialogParams.BodyImage.Width;
                    ucutY = (int)(dialogParams.BodyImage.Height * ratio);

                    float dialogRatio = (float)dialogRectangle.Height / (float)dialogRectangle.Width;
                    if (ucutY > dialogParams.BodyImage.Height)
                    {
                        ucutY = dialogParams.BodyImage.Height;
                        ucutX = (int)(ucutY/dialogRatio);
                    }
                    else
                    {
                        ucutX = dialogParams.BodyImage.Width;
                        ucutY = (int)(ucutX * dialogRatio);
                    }
                }
                // The crop is in BodyImage pixels and is scaled to the background texture: with a
                // 1880-wide image and a 64-wide target, a 1880-pixel crop becomes 1880 * 64 / 1880
                // = 64.
                Solids.SpriteBatchManager.SpriteBatch.Draw(backgroundImageBlurred, dialogRectangle,
                    new Rectangle(0,0,ucutX * backgroundImageBlurred.Width / dialogParams.BodyImage.Width,ucutY * backgroundImageBlurred.Height / dialogParams.BodyImage.Height), Color.White * 0.9f);
            }

            // A translucent white panel, then the 45-pixel purple title bar that the 65-pixel text
            // offset leaves clear.
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, dialogRectangle, Color.White * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                new Rectangle(dialogRectangle.X, dialogRectangle.Y, dialogRectangle.Width, 45), Color.Purple * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.largeText,dialogParams.Title,
                new Vector2(dialogRectangle.X + 12, dialogRectangle.Y + 2), Color.White);

            // Second / 5 % 3 gives 0 for seconds 0-4, 1 for 5-9 and 2 for 10-14, then repeats, so
            // each page shows for 5 seconds. Because 60 is a multiple of 15 the cycle continues
            // across minute boundaries. With one page only, alpha1 heads to 1.
            if (bodyTextTexture2 == null || ((DateTime.Now.Second / 5) % 3) == 0)
                alpha1 = MathHelper.Lerp(alpha1, 1f, 0.1f);
            else
                alpha1 = MathHelper.Lerp(alpha1, 0f, 0.1f);

            if (bodyTextTexture2 != null &&  (((DateTime.Now.Second / 5) % 3) == 1))
                alpha2 = MathHelper.Lerp(alpha2, 1f, 0.1f);
            else
                alpha2 = MathHelper.Lerp(alpha2, 0f, 0.1f);


            if(bodyTextTexture2 != null && ((DateTime.Now.Second / 5) % 3) == 2)
                alpha3 =MathHelper.Lerp(alpha3, 1f, 0.1f);
            else
                alpha3 = MathHelper.Lerp(alpha3, 0f, 0.1f);


            Solids.SpriteBatchManager.SamplerState = SamplerState.LinearClamp;
                // The source rectangle starts at the scroll offset and has the same size as the
                // destination, so content is cropped rather than scaled: a 400-pixel window with
                // scrollTop 300 shows texture rows 300 to 699.
                Solids.SpriteBatchManager.SpriteBatch.Draw(bodyTextTexture,
                new Rectangle(dialogRectangle.X+12,bodyTextHeight+dialogRectangle.Y + 65,
                  bodyTextTexture.Width, bodyTextWindowHeight),
                  new Rectangle(0,bodyTextWindowScrollTop, bodyTextTexture.Width, bodyTextWindowHeight),
                  Color.White*alpha1);

            if (bodyTextTexture2 != null)
            {
                // Pages 2 and 3 are drawn in the same place and blend by their alphas; they use
                // the first page's width because all pages are 940 wide.
                Solids.SpriteBatchManager.SpriteBatch.Draw(bodyTextTexture2,
                   new Rectangle(dialogRectangle.X + 12, bodyTextHeight + dialogRectangle.Y + 65,
                     bodyTextTexture.Width, bodyTextWindowHeight),
                     new Rectangle(0, bodyTextWindowScrollTop, bodyTextTexture.Width, bodyTextWindowHeight),
                     Color.White * alpha2);
                Solids.SpriteBatchManager.SpriteBatch.Draw(bodyTextTexture3,
                    new Rectangle(dialogRectangle.X + 12, bodyTextHeight + dialogRectangle.Y + 65,
                      bodyTextTexture.Width, bodyTextWindowHeight),
                      new Rectangle(0, bodyTextWindowScrollTop, bodyTextTexture.Width, bodyTextWindowHeight),
                      Color.White * alpha3);
            }
            
                

            // The clamping below runs after this frame's body draw, so an out-of-range offset set
            // by UpdateInput is corrected from the next frame on.
            if(bodyTextWindowHeight < bodyTextTexture.Height)
            {

                //draw a scroll widget here
                if (bodyTextWindowScrollTop < 0)
                {
                    bodyTextWindowScrollTop = 0;
                }
                if (bodyTextWindowScrollTop > bodyTextTexture.Height - bodyTextWindowHeight)
                {
                    bodyTextWindowScrollTop = bodyTextTexture.Height - bodyTextWindowHeight;
                }
                // Thumb example: a 1000-pixel texture in a 400-pixel window gives a 160-pixel
                // thumb; scrollTop 300 of the 600 possible moves it 0.5 * 240 = 120 pixels down.
                float percentage = (float)bodyTextWindowHeight / (float)bodyTextTexture.Height;
                float scrollPercentage = (float)bodyTextWindowScrollTop / (float)(bodyTextTexture.Height - bodyTextWindowHeight);

                int scrollHeight = (int)(bodyTextWindowHeight * percentage);
                int scrollAreaHeight = bodyTextWindowHeight - scrollHeight;

                int scrollOffset = (int)(scrollAreaHeight * scrollPercentage);
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,new Rectangle(
                    dialogRectangle.X+ dialogRectangle.Width-14,
                    bodyTextHeight + dialogRectangle.Y + 65 + scrollOffset,8,scrollHeight),

                    Color.Black*0.3f);
            }

            else
            {
                // Content that fits is always shown from its top.
                bodyTextWindowScrollTop = 0;
            }

            //draw bodyimage after if scrollwidget was being drawn, otherwise it just draws over it.
            if (dialogParams.BodyImage != null )
            {
                // Centred horizontally directly under the title bar, in the space the text was
                // pushed down to leave.
                Solids.SpriteBatchManager.SpriteBatch.Draw(dialogParams.BodyImage,
                new Rectangle(dialogRectangle.X + (dialogRectangle.Width / 2) - bodyTextWidth / 2, dialogRectangle.Y + 65, bodyTextWidth, bodyTextHeight),
                Color.White);
            }

            // The 90-pixel button bar; UpdateInput tests the same rectangle for mouse hover.
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(
                dialogRectangle.X,
                dialogRectangle.Bottom-90,
                dialogRectangle.Width,90),Color.Black*0.6f);

            int anotherOffset = 0;

            // m and n are the Okay and Cancel opacities: 0.9 when highlighted, 0.2 when dim. With
            // the mouse, Cancel lights only while hovered, so neither lights when the pointer is
            // outside both buttons.
            var m = okSelected ? 0.9f : 0.2f;
                var n =  !okSelected ? 0.9f : 0.2f;
                
            if (mouseActive)
            {
                if (!cancelSelected)
                    n = 0.2f;
            }

            // With focus in the text field and no mouse, both buttons are dimmed and the bar is
            // whitened further down.
            if (!buttonsActive && !mouseActive)
            {
                m = 0.2f;
                n = 0.2f;
            }
                        
            if (dialogParams.CancelAction != null)
            {
                string cancelText = !string.IsNullOrWhiteSpace(dialogParams.CancelText) ? dialogParams.CancelText : "Cancel";
                // Cancel takes the rightmost quarter. At width 940 it is 235 wide at Right - 245,
                // and anotherOffset of 255 puts Okay at Right - 500, leaving a 20-pixel gap.
                cancelPosition = new Rectangle(
                    dialogRectangle.Right - 10 - (dialogRectangle.Width / 4), dialogRectangle.Bottom-80,
                    dialogRectangle.Width / 4, 70);

                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,cancelPosition,Color.Red*n);
                // The label is centred by subtracting half its measured width from the button's
                // midpoint.
                Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, cancelText,
                    new Vector2(cancelPosition.X + cancelPosition.Width/2 - assets.textule.MeasureString(cancelText).X/2
                    , dialogRectangle.Bottom-60),Color.White*n);

                anotherOffset = (dialogRectangle.Width / 4)+20;
            }

            

            // The Okay button is drawn even when none of the okay actions is set.
            var okButtonText = !string.IsNullOrWhiteSpace(dialogParams.OkayText) ? dialogParams.OkayText : "Okay";
            //draw Okay
            okayPosition = new Rectangle(
               dialogRectangle.Right - 10 - (dialogRectangle.Width / 4) - anotherOffset, dialogRectangle.Bottom - 80,
               dialogRectangle.Width / 4, 70);

            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, okayPosition, Color.Green * m);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, okButtonText,
                    new Vector2(okayPosition.X + okayPosition.Width / 2 - assets.textule.MeasureString(okButtonText).X / 2
                    , dialogRectangle.Bottom - 60), Color.White * m);
            if(!buttonsActive && !mouseActive)
            {
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(
                                           dialogRectangle.X,
                                            dialogRectangle.Bottom - 90,
                                           dialogRectangle.Width, 90), Color.White * 0.5f);
            }
            if(dialogParams.StringOkayAction != null)
            {
                // The entry box is 55 tall, starts at the panel's vertical middle and is inset 30
                // pixels on each side. The two green outlines 1 and 2 pixels outside it mark
                // focus.
                ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch,
                        new Rectangle(
                            dialogRectangle.X + 30,
                            (dialogRectangle.Y + dialogRectangle.Height / 2) ,
                            dialogRectangle.Width - 60, 55), Color.Black);

                if (!buttonsActive)
                {
                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch,
                        new Rectangle(
                            dialogRectangle.X + 30 - 1,
                            (dialogRectangle.Y + dialogRectangle.Height / 2) - 1,
                            dialogRectangle.Width - 60 + 2, 55 + 2), Color.Green);
                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch,
                            new Rectangle(
                                dialogRectangle.X + 30 - 2,
                                (dialogRectangle.Y + dialogRectangle.Height / 2) - 2,
                                dialogRectangle.Width - 60 + 4, 55 + 4), Color.Green);
                }
                // Entry text that is only whitespace shows the placeholder instead.
                if (string.IsNullOrWhiteSpace(textEntry))
                {
                    if (!string.IsNullOrWhiteSpace(dialogParams.StringPlaceHolder))
                    { 
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.TextEntryFont,
                            dialogParams.StringPlaceHolder,
                        new Vector2(dialogRectangle.X + 30,
                            (dialogRectangle.Y + dialogRectangle.Height / 2)) - new Vector2(0, 0)+new Vector2(5,13),Color.Black*0.5f);
                    }
                }
                else
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.TextEntryFont, textEntry,
                        new Vector2(dialogRectangle.X + 30,
                            (dialogRectangle.Y + dialogRectangle.Height / 2)) - new Vector2(0,0)+new Vector2(5, 13) , Color.Black);

                // The caret shows during even seconds and stays visible for 1 second after each
                // edit or caret move, so it does not blink while typing.
                if (DateTime.Now.Second % 2 == 0 || ((DateTime.Now - lastPress).TotalMilliseconds < 1000))
                {
                    // 35 is the 30-pixel inset plus the 5-pixel text padding; adding the width of
                    // the text before cursorPos puts the caret right after character cursorPos -
                    // 1.
                    var cursor = new Rectangle(
                        dialogRectangle.X + 35 + (textEntry!=null?(int)assets.TextEntryFont.MeasureString(textEntry.Substring(0, cursorPos)).X:0),
                        dialogRectangle.Y + dialogRectangle.Height / 2 +8,
                         1, 40);

                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cursor, Color.Black);
                }
            }

            Solids.SpriteBatchManager.EndBatch();

            return false;
        }

        /// <summary>
        /// For dialogs without a text field, this undoes a CursorUp from UpdateInput by putting
        /// focus back on the buttons. It returns false.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if(dialogParams.StringOkayAction == null)
            {
                buttonsActive = true;
            }

            return false;
        }

        private Rectangle dialogRectangle;

        private int bodyTextWindowHeight;
        /// <summary>
        /// Pixel row of the body texture shown at the top of the window. UpdateInput changes it
        /// without limits, and Draw clamps it.
        /// </summary>
        private int bodyTextWindowScrollTop = 0;

        private bool mouseActive;

        

        /// <summary>
        /// Time of the last edit or caret move. MinValue lets the caret blink normally from the
        /// start.
        /// </summary>
        private DateTime lastPress = DateTime.MinValue;

        /// <summary>
        /// Button rectangles from the last Draw; cancelPosition is updated only when a CancelAction
        /// exists.
        /// </summary>
        private Rectangle okayPosition;
        private Rectangle cancelPosition;

        /// <summary>
        /// Handles scrolling, mouse-hover selection, focus moves between buttons and text field,
        /// confirm input and text editing, then returns closeMe.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            // One wheel notch moves 30 pixels; scrolling up lowers the offset to show earlier
            // content.
            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
                bodyTextWindowScrollTop -= 30;
            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
                bodyTextWindowScrollTop += 30;

            // The 0.001 threshold ignores a resting stick. The ramped value times 200 is
            // subtracted, so a value of 1.0 lowers the offset by 200 pixels per call.
            if(Math.Abs(GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right)) > 0.001f)
            {
                bodyTextWindowScrollTop-= (int) (GamePadHelper.RampedStick(inputState.CurrentState.GamePadState, GamePadHelper.ThumbStick.Right) * 200F);
            }


            mouseActive = inputState.MouseActive;

            // With the mouse, selection follows the pointer. Both flags are cleared first, so a
            // pointer outside the buttons leaves nothing selected and a click then triggers
            // neither action.
            if (inputState.MouseActive)
            {
                okSelected = false;
                cancelSelected = false;

                if (new Rectangle(
                    dialogRectangle.X,
                    dialogRectangle.Bottom - 90,
                    dialogRectangle.Width, 90
                    ).Contains(inputState.CurrentState.MouseStatePosition))
                {
                    // Hovering the button bar moves focus to the buttons, even from the text
                    // field.
                    buttonsActive = true;
                    okSelected = false;
                    cancelSelected = false;


                    if (dialogParams.CancelAction != null)
                    {
                        if (cancelPosition.Contains(inputState.CurrentState.MouseStatePosition))
                        {
                            okSelected = false;
                            cancelSelected = true;
                        }
                    }

                    if (okayPosition.Contains(inputState.CurrentState.MouseStatePosition))
                    {
                        okSelected = true;
                    }
                }
            }

            if (buttonsActive)
            {

                // Okay sits left of Cancel, so Left selects Okay and Right selects Cancel.
                if (inputState.CursorLeft)
                {
                    okSelected = true;
                }
                if (inputState.CursorRight)
                {
                    okSelected = false;
                }

                // Without a Cancel button, Okay stays selected.
                if (dialogParams.CancelAction == null)
                    okSelected = true;


                // Up moves focus to the text field; Update moves it back when there is no text
                // field.
                if (inputState.CursorUp)
                {
                    buttonsActive = false;
                }

                // A, Enter or a left click confirms. With the mouse, Cancel fires only while it is
                // hovered.
                if (inputState.IsComboButtonJustPressed(new ComboInput()
                {
                    GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse
                }))
                {
                    if (okSelected)
                    {
                        ClickOkay();
                    }
                    else
                    {
                        if (dialogParams.CancelAction != null)
                            if (!mouseActive || cancelSelected)
                                ClickCancel();

                    }
                }
            }
            else
            {
                if (inputState.CursorDown)
                {
                    buttonsActive = true;
                }

                if(dialogParams.StringOkayAction != null)
                {
                    // Left and Right move the caret within [0, textEntry.Length] and refresh
                    // lastPress so the caret stays visible.
                    if (inputState.CursorLeft)
                    {
                        cursorPos = Math.Max(0, cursorPos - 1);
                        lastPress = System.DateTime.Now;
                    }
                    if (inputState.CursorRight)
                    {
                        cursorPos = Math.Min(textEntry.Length, cursorPos + 1);
                        lastPress = System.DateTime.Now;
                    }
                }
            }

            if (dialogParams.StringOkayAction != null)
            {
                var currentKeyboardState = Keyboard.GetState();

                // Inserts buffered characters at the caret: "helo" with the caret at 3 and buffer
                // "l" becomes "hello" with the caret at 4. A buffer holding only whitespace waits
                // until a non-space character joins it, then both are inserted together.
                if (!string.IsNullOrWhiteSpace(keyBuffer))
                {
                    textEntry = textEntry.Substring(0, cursorPos) + keyBuffer + textEntry.Substring(cursorPos);
                    cursorPos = cursorPos + keyBuffer.Length;
                    keyBuffer = "";
                    lastPress = System.DateTime.Now;
                }



                // Takes a snapshot and clears the list so keys queued by TextInput after this
                // point are kept for the next call.
                var copy = pressedCtrlKeys.ToList();
                pressedCtrlKeys.Clear();

                foreach (var key in copy)
                {
                    switch (key)
                    {
                        case Keys.Left:
                            cursorPos = Math.Max(0, cursorPos - 1);
                            break;
                        case Keys.Right:
                            cursorPos = Math.Min(textEntry.Length, cursorPos + 1);
                            break;
                        // Removes the character before the caret: "hello" with the caret at 5
                        // becomes "hell" with the caret at 4; at 0 nothing happens.
                        case Keys.Back:
                            if (cursorPos > 0)
                            {
                                textEntry = textEntry.Substring(0, cursorPos - 1) + textEntry.Substring(cursorPos);
                                cursorPos--;
                            }
                            break;
                        // Enter submits only while the text field has focus; on the button row the
                        // confirm input handles Enter instead.
                        case Keys.Enter:
                            if (!buttonsActive)
                            {
                                ClickOkay();
                            }
                            break;
                        default:
                            System.Diagnostics.Debug.WriteLine((key));
                            break;
                    }
                }

                // Any control key counts as a press for caret visibility.
                if (copy.Any())
                    lastPress = System.DateTime.Now;

                previousKSState = currentKeyboardState;
            }
            return closeMe;
        }

        /// <summary>
        /// Runs the cancel callback if present and sets the close flag, which the caller sees
        /// through UpdateInput's return value.
        /// </summary>
        private void ClickCancel()
        {
            dialogParams.CancelAction?.Invoke();
            closeMe = true;
        }

        /// <summary>
        /// StringOkayAction takes precedence and receives the current text. Otherwise
        /// OkayActionWithPosition receives VectorHelpers.TopRight of the Okay rectangle from the
        /// last Draw, and failing that OkayAction runs if set. The dialog closes only when
        /// CloseOnOkay is true. Being public, it can also be triggered from outside input handling.
        /// </summary>
        public void ClickOkay()
        {
            if (dialogParams.StringOkayAction != null)
            {
                dialogParams.StringOkayAction.Invoke(textEntry);
            }
            else
            {

                if (dialogParams.OkayActionWithPosition != null)
                {
                    dialogParams.OkayActionWithPosition.Invoke(VectorHelpers.TopRight(okayPosition));
                }
                else
                {
                    dialogParams.OkayAction?.Invoke();
                }
            }
            if (dialogParams.CloseOnOkay)
                closeMe = true;
        }
        private List<Keys> CachedKeys;
        private KeyboardState previousKSState;
    }
}
