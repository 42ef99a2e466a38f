/*
 * Draws on-screen input prompts: a gamepad or keyboard button icon, a label beside it and an
 * optional highlight box behind both. It also word-wraps text to a pixel width. Every draw goes
 * into the shared `Solids.SpriteBatchManager.SpriteBatch`, so XNA requires the caller to have
 * called `Begin` on that batch before any of these methods runs. `DrawButtonAndText` measures the
 * label, lays out icon, gap and text left to right, checks the result against optional bounds,
 * then draws the highlight, the text and finally the icon through `DrawInputButton`.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xbox360Game4;

namespace selbevex.Helpers
{
    public static class DrawingHelper
    {

        /// <summary>
        /// Returns the rectangle covering icon, gap and text, or `Rectangle.Empty` with nothing
        /// drawn when `bounds` is given and the prompt would overflow it horizontally. The icon
        /// always sits at the left of the rectangle and the text to its right, whichever alignment
        /// is chosen.
        /// </summary>
        public static Rectangle DrawButtonAndText(bool mouseMode, SelbevexCoreGame game, string text, bool rightAligned, XboxButtons.ButtonTypes xboxButton, string keyboardButton, Vector2 basePosition, int iconSize, SpriteFont font, bool highlight, Color highlightColor, Color? textColor = null, int highLightPadding = 0, Rectangle? bounds = null, Color? tint = null)
        {
            // An explicit `textColor` wins; otherwise the label takes the icon tint, or white when
            // there is no tint.
            if (textColor == null)
            {
                textColor = tint ?? Color.White;
            }
            var buttonGap = 6;
            // Example: text 80 px wide with `iconSize` 32 gives `totalWidth` = 80 + 6 + 32 = 118.
            var textSize = (int)font.MeasureString(text).X;
            var textHeight = (int)font.MeasureString(text).Y;
            // Offset that centres the text vertically on the icon. With `iconSize` 32 and text 20
            // high it is 16 - 10 = 6. It goes negative when the text is taller than the icon.
            var textYCenter = iconSize / 2 - textHeight / 2;

            var totalWidth = textSize + buttonGap + iconSize;

            // Only the horizontal edges are checked. A left-aligned prompt grows rightwards from
            // `basePosition`; a right-aligned one grows leftwards.
            if (bounds != null)
            {
                if (!rightAligned)
                {
                    if (basePosition.X + totalWidth > bounds.Value.Right)
                    {
                        return Rectangle.Empty;
                    }
                }
                else
                {
                    if (basePosition.X - totalWidth < bounds.Value.Left)
                    {
                        return Rectangle.Empty;
                    }
                }


            }



            var pointingPos = basePosition;

            // With right alignment `basePosition` is the right edge. For X = 500 and width 118,
            // drawing starts at 382.
            if (rightAligned)
            {
                pointingPos = new Vector2(basePosition.X - totalWidth, basePosition.Y);
            }

            // The height is whichever is larger, icon or text.
            Rectangle pointingRect = new Rectangle((int)pointingPos.X, (int)pointingPos.Y, totalWidth, Math.Max(iconSize, textHeight));

            if (highlight)
            {
                // The highlight grows by `highLightPadding` on every side. It is drawn first so
                // the text and icon land on top of it, using the 1-pixel `game.pixel` texture
                // stretched to the rectangle.
                Rectangle pad = new Rectangle(pointingRect.X - highLightPadding, pointingRect.Y - highLightPadding, pointingRect.Width + highLightPadding * 2, pointingRect.Height + highLightPadding * 2);
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, pad, highlightColor);
            }
            // Text starts after the icon plus the 6 px gap.
            var textVec = pointingPos + new Vector2(buttonGap + iconSize, textYCenter);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(font, text, textVec, textColor.Value);

            // Shows the gamepad icon when not in mouse mode, tinted with `tint`. Its returned size
            // is not used here.
            DrawInputButton(game.Assets, !mouseMode, pointingPos, iconSize, xboxButton, keyboardButton, tint);
            return pointingRect;
        }


        /// <summary>
        /// Greedy wrap on single spaces. If appending the next word after a space measures at or
        /// past `maxWidth`, a CRLF is inserted before that word. Every word, including the last, is
        /// followed by a space. A word wider than `maxWidth` stays whole on its own line. The
        /// measurement covers the entire accumulated string, and `MeasureString` reports the width
        /// of its widest line.
        /// </summary>
        public static string WordWrap(this string input, SpriteFont font, int maxWidth)
        {
            var currentString = "";



            string[] theStrings = input.Split(' ');
            foreach(var cs in theStrings)
            {


                var measuring = font.MeasureString(currentString + " " + cs).X;
                if(measuring >= maxWidth)
                {
                    currentString += "\r\n" + cs + " ";
                }
                else
                {
                    currentString += cs + " ";
                }

                // Only writes a debug message when the text so far reaches `maxWidth`; the
                // returned text is unaffected.
                var measureCrrentString = font.MeasureString(currentString).X;
                if (measureCrrentString >= maxWidth)
                {
                    System.Diagnostics.Debug.WriteLine("uh oh");
                }
                
            }
            return currentString;
            
        }

        /// <summary>
        /// Draws one button icon at `position` scaled to `width` and returns the drawn size. All
        /// sprites use layer depth 1.
        /// </summary>
        public static Vector2 DrawInputButton(Assets assets, bool isGamePad, Vector2 position, int width, XboxButtons.ButtonTypes? gamePadButton, string keyboard, Color? color = null, bool held = false)
        {

            var usecolor = Color.White;
            if (color != null)
            {
                usecolor = color.Value;
            }
            if (isGamePad)
            {
                // Gamepad glyphs are scaled from a 105 px cell. Example: `width` 52.5 gives scale
                // 0.5, and the source rectangle comes from `XboxButtons.GetSource`.
                var scale = width / 105f;
                if (gamePadButton != null)
                {


                    // `held` switches to the `HoldXboxButtons` sheet; the same source rectangle is
                    // used on it.
                    if (held)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(SelbevexCoreGame.GameShortCut.content.GetTexture(assets.HoldXboxButtons), position, XboxButtons.GetSource(gamePadButton.Value), usecolor, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
                    }
                    else
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(SelbevexCoreGame.GameShortCut.content.GetTexture(assets.XboxButtons), position, XboxButtons.GetSource(gamePadButton.Value), usecolor, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
                    }


                    return new Vector2(105 * scale, 105 * scale);
                }
                // With no gamepad button nothing is drawn and the size reported is (1,1).
                return Vector2.One;

            }
            else
            {

                // Keyboard art is scaled from 256 px. Example: `width` 64 gives 0.25, so the label
                // sits at offset (12.5, 17.5) and is drawn at text scale 0.5. `keyboard` must be
                // non-null on this path because its `Length` is read.
                var scale = width / 256f;
                // Labels of one to three characters are drawn on the small key cap.
                if (keyboard.Length < 4)
                {
                    Solids.SpriteBatchManager.SpriteBatch.Draw(assets.KeyCap.GetTexture(), position, null, usecolor, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
                    // The label is drawn in `usecolor`, with half-transparent black passed as a
                    // second colour.
                    ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.largeText, keyboard, position + new Vector2(50 * scale, 70 * scale), usecolor, Color.Black * 0.5f, 0, Vector2.Zero, new Vector2(scale * 2, scale * 2), SpriteEffects.None, 1);


                    return new Vector2(assets.KeyCap.GetTexture().Width, assets.KeyCap.GetTexture().Height) * scale;
                }
                else
                {
                    // Names of four or more characters with these prefixes are image assets loaded
                    // from `Interface\keyboard\`, and "mb_" images are drawn three times larger.
                    // Other long labels go on the large key cap with the same text layout.
                    if (keyboard.StartsWith("mb_") || keyboard.StartsWith("sk_"))
                    {
                        var key = SelbevexCoreGame.GameShortCut.NPC.ContentLoad("Interface\\keyboard\\" + keyboard);
                        var texture = SelbevexCoreGame.GameShortCut.content.GetTexture(key);
                        var kscale = scale;
                        if (keyboard.StartsWith("mb_"))
                        {
                            kscale = kscale * 3;
                        }
                        Solids.SpriteBatchManager.SpriteBatch.Draw(texture, position, null, usecolor, 0, Vector2.Zero, kscale, SpriteEffects.None, 1);
                        return new Vector2(texture.Width, texture.Height) * kscale;
                    }
                    else
                    {
                        var largeKeyCap = SelbevexCoreGame.GameShortCut.content.GetTexture(assets.LargeKeyCap);
                        Solids.SpriteBatchManager.SpriteBatch.Draw(largeKeyCap, position, null, usecolor, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
                        ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.largeText, keyboard, position + new Vector2(50 * scale, 70 * scale), usecolor, Color.Black * 0.5f, 0, Vector2.Zero, new Vector2(scale * 2, scale * 2), SpriteEffects.None, 1);

                        return new Vector2(largeKeyCap.Width, largeKeyCap.Height) * scale;
                    }
                }

            }
        }
    }



}
