/*
 * Extension methods for SpriteBatch that draw outlined text, lines, boxes and texture-storage
 * units. Lines and boxes stretch and rotate the game's shared pixel texture, so nothing is drawn
 * while that texture is null. The text overloads draw the string several times at one-pixel
 * offsets and then once on top, so each call issues several draws.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{
    public static class ExtendSpriteBatch
    {

        /// <summary>
        /// Reads the shared pixel texture on every access rather than keeping its own reference.
        /// </summary>
        private static Texture2D pixel
        {

            get { return SelbevexCoreGame.GameShortCut.pixel; }
        }

        /// <summary>
        /// Outlines text by drawing it in borderColor at all eight one-pixel neighbours (i and j
        /// from -1 to 1, skipping 0,0). It then draws the text in color at the exact position, so
        /// the fill covers the inner part of the outline. The offsets move the position itself, so
        /// the outline stays one screen pixel wide at any scale or rotation.
        /// </summary>
        public static void DrawString(this SpriteBatch spriteBatch, SpriteFont spriteFont, string text, Vector2 position, Color color, Color borderColor, float rotation, Vector2 origin, Vector2 scale, SpriteEffects spiteEffects, float layerDepth)
        {
            if (spriteFont == null || text == null) return;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (j != 0 || i != 0)
                    {
                        spriteBatch.DrawString(spriteFont, text, position + new Vector2(j, i), borderColor, rotation, origin, scale, spiteEffects, layerDepth);
                    }
                }
            }

            spriteBatch.DrawString(spriteFont, text, position, color, rotation, origin, scale, spiteEffects, layerDepth);
        }


        /// <summary>
        /// The same eight-neighbour outline, using SpriteBatch's default rotation, origin, scale
        /// and depth.
        /// </summary>
        public static void DrawString(this SpriteBatch spriteBatch, SpriteFont spriteFont, string text, Vector2 position, Color color, Color borderColor)
        {
            if (spriteFont == null || text == null) return;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (j != 0 || i != 0)
                    {
                        spriteBatch.DrawString(spriteFont, text, position + new Vector2(j, i), borderColor);
                    }
                }
            }
            spriteBatch.DrawString(spriteFont, text, position, color);
        }

      



        /// <summary>
        /// Draws a black shadow at the four axis neighbours only: up, down, left and right. The
        /// front pass removes one particular character from the text while the shadow passes keep
        /// it, so the shadow can show a glyph that the fill does not.
        /// </summary>
        public static void DrawString(this SpriteBatch spriteBatch, SpriteFont spriteFont, string text, Vector2 position,
            Color color)
        {
            if (spriteFont == null || text == null) return;
            spriteBatch.DrawString(spriteFont, text, position - new Vector2(0, 1), Color.Black);
            spriteBatch.DrawString(spriteFont, text, position + new Vector2(0, 1), Color.Black);
            spriteBatch.DrawString(spriteFont, text, position - new Vector2(1, 0), Color.Black);
            spriteBatch.DrawString(spriteFont, text, position + new Vector2(1, 0), Color.Black);
            spriteBatch.DrawString(spriteFont, text.Replace("ɮ",""), position, color);
        }

        /// <summary>
        /// Draws a one-pixel line by stretching the pixel texture into a rectangle distance long
        /// and rotating it about its top-left corner at start. For start (0,0) and end (3,4),
        /// distance is 5 and rotation is atan2(4,3), about 0.93 radians. Distance is truncated to
        /// an int, so a line shorter than one pixel draws nothing visible.
        /// </summary>
        public static void DrawLine(this SpriteBatch spriteBatch, Vector2 start, Vector2 end, Color color)
        {
            int distance = (int)Vector2.Distance(start, end);
            Vector2 difference = end - start;
            Vector2 normalizedDifference = new Vector2(1, 0);
            float rotation = (float)Math.Atan2(end.Y - start.Y, end.X - start.X);


            if (SelbevexCoreGame.GameShortCut.pixel != null)
            {
                spriteBatch.Draw(SelbevexCoreGame.GameShortCut.pixel,
                    new Rectangle((int)start.X, (int)start.Y, distance, 1),
                    null,
                    color,
                    rotation,
                    new Vector2(0, 0),
                    SpriteEffects.None,
                    0);
            }
        }

        /// <summary>
        /// Works like the one-pixel version, but the rectangle is width tall and the origin sits
        /// halfway down the source texture. This centres the thickness on the start-to-end line
        /// instead of letting it hang below.
        /// </summary>
        public static void DrawLine(this SpriteBatch spriteBatch, Vector2 start, Vector2 end, Color color, int width)
        {
            int distance = (int)Vector2.Distance(start, end);
            Vector2 difference = end - start;
            Vector2 normalizedDifference = new Vector2(1, 0);
            float rotation = (float)Math.Atan2(end.Y - start.Y, end.X - start.X);

            if (pixel != null)
            {
                spriteBatch.Draw(pixel,
                    new Rectangle((int)start.X, (int)start.Y, distance, width),
                    null,
                    color,
                    rotation,
                    new Vector2(0, pixel.Height / 2f),
                    SpriteEffects.None,
                    0);
            }
        }


        /// <summary>
        /// Draws the four edges as one-pixel lines: top, right, bottom, then left from the
        /// bottom-left corner back up to the top-left.
        /// </summary>
        public static void DrawBox(this SpriteBatch spriteBatch, Rectangle r, Color color)
        {
            spriteBatch.DrawLine(new Vector2(r.X, r.Y), new Vector2(r.X + r.Width, r.Y), color);
            spriteBatch.DrawLine(new Vector2(r.X + r.Width, r.Y), new Vector2(r.X + r.Width, r.Y+r.Height), color);
            spriteBatch.DrawLine(new Vector2(r.X, r.Y+r.Height), new Vector2(r.X + r.Width, r.Y+r.Height), color);
            spriteBatch.DrawLine(new Vector2(r.X, r.Y+r.Height), new Vector2(r.X, r.Y), color);
        }

        /// <summary>
        /// Draws nothing when the unit is null or its GetTexture returns null.
        /// </summary>
        public static void Draw(this SpriteBatch spriteBatch, TextureStorage.Unit textureStorage, Rectangle rectangle, Color color)
        {
            Texture2D t = textureStorage?.GetTexture();
            if (t != null)
                spriteBatch.Draw(t, rectangle, color);
        }
    }
}
