/*
 * Extension helpers for drawing and geometry. They draw a loop's waveform, add Rectangle
 * conveniences and a strict point-in-rectangle test, measure the angle between vectors, and thin a
 * point list by change of direction. The waveform drawer either blits a texture from
 * NGPackStorageEngine or draws cached vertex data as a triangle strip. The effect for the triangle
 * strip is created lazily and handed back through the caller's ref argument, so the caller can
 * reuse it on later calls.
 */
using static selbevex.SelbevexCoreGame;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static selbevex.NGPackStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.Helpers
{
    public static class VectorHelpers
    {
        /// <summary>
        /// Bitmap mode asks for a texture four times the target width, and slice picks one of its
        /// four quarters. That quarter fills the top half of the area and is drawn again, flipped
        /// vertically, in the bottom half to make a mirrored shape.
        /// </summary>
        public static void DrawWaveForm(this NGLoopModel loopModel, Rectangle wavePosition, int slice, Color color, ref BasicEffect waveFormBasicEffect)
        {
            if (GameShortCut.UserSettings.UseBitMapWaveForms)
            {
                var wave = NGPackStorageEngine.GetWaveForm(GameShortCut.MasterSong, loopModel, wavePosition.Width * 4, wavePosition.Height, true);
                if (wave != null)
                {
                    // Example: with a texture 800 wide and slice 2, the source rectangle starts at
                    // x=400 and is 200 wide.
                    Solids.SpriteBatchManager.SpriteBatch.Draw(wave, new Rectangle(wavePosition.X, wavePosition.Y, wavePosition.Width, wavePosition.Height / 2), new Rectangle(wave.Width / 4 * slice, 0, wave.Width / 4, wave.Height), color);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(wave, new Rectangle(wavePosition.X, wavePosition.Y + wavePosition.Height / 2, wavePosition.Width, wavePosition.Height / 2), new Rectangle(wave.Width / 4 * slice, 0, wave.Width / 4, wave.Height), color, 0.0f, Vector2.Zero, SpriteEffects.FlipVertically, 1.0f);
                }
            }
            else
            {
                var waveFormVector = NGPackStorageEngine.RequestWaveFormData(NGPackStorageEngine.GetCacheItem(GameShortCut.MasterSong, loopModel, true), wavePosition, color, slice);

                if (waveFormVector != null && waveFormVector.Length > 3)
                {
                    if (waveFormBasicEffect == null)
                    {
                        waveFormBasicEffect = new BasicEffect(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice)
                        {
                            LightingEnabled = false,
                            VertexColorEnabled = true
                        };
                    }
                    // With this matrix, vertex coordinates from 0 to 1 span wavePosition. For
                    // example, rightEdge 1000, Width 250 and X 500 give left -2 and right 2, so
                    // x=0 lands at pixel 500 and x=1 at pixel 750. Y grows downward.
                    var xScale = (float)GameShortCut.rightEdge / (float)wavePosition.Width;
                    var yScale = (float)GameShortCut.bottomEdge / (float)wavePosition.Height;
                    var xOff = (float)wavePosition.X / (float)wavePosition.Width;
                    var yOff = (float)wavePosition.Y / (float)wavePosition.Height;
                    waveFormBasicEffect.World = Matrix.CreateOrthographicOffCenter(0 - xOff, xScale - xOff, yScale - yOff, 0 - yOff, 0, 1);
                    // Raw primitives are drawn outside the sprite batch, and the batch is started
                    // again afterwards.
                    Solids.SpriteBatchManager.EndBatch();
                    foreach (EffectPass pass in waveFormBasicEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        // A triangle strip of n vertices makes n-2 triangles. The earlier check
                        // for more than 3 vertices ensures at least two triangles.
                        Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.DrawUserPrimitives(
                                PrimitiveType.TriangleStrip,
                                waveFormVector, 0, waveFormVector.Count() - 2
                        );
                    }
                    Solids.SpriteBatchManager.StartBatch();
                }
            }
        }

        public static Vector2 TopRight(this Rectangle input)
        {
            return new Vector2(input.Right, input.Y);
        }

        public static Vector2 ToVector2(this Rectangle r)
        {
            return new Vector2(r.X, r.Y);
        }
        public static bool Contains(this Rectangle r, Vector2 v)
        {
            // All comparisons are strict, so a point lying exactly on any edge counts as outside.
            return v.X > r.X && v.X < r.Right && v.Y > r.Y && v.Y < r.Bottom;
        }
        public static bool Contains(this Rectangle r, Point v)
        {
            return v.X > r.X && v.X < r.Right && v.Y > r.Y && v.Y < r.Bottom;
        }

        /// <summary>
        /// Returns the unsigned angle between the two directions, from 0 to 180 degrees. A
        /// zero-length input cannot be normalized and gives NaN.
        /// </summary>
        public static float AngleTo(this Vector2 A, Vector2 B)
        {
            var vA = new Vector2(A.X, A.Y);
            vA.Normalize();
            var vB = new Vector2(B.X, B.Y);
            vB.Normalize();
            return MathHelper.ToDegrees((float)Math.Acos(Vector2.Dot(vA, vB)));
        }

        /// <summary>
        /// Runs up to 5 passes while more than 6 points remain. The loop flag is set whenever an
        /// interior point is kept.
        /// </summary>
        public static List<Vector2> Simplify(this List<Vector2> linePoints)
        {
            var iterations = 0;
            var removedAnyByDirection = true;
            while(removedAnyByDirection && linePoints.Count > 6 && iterations < 5 /*Ain't got time fo dat*/)
            {
                iterations++;
                removedAnyByDirection = false;
                var simplified = new List<Vector2>() {linePoints[0]};
                for (var i = 1; i < linePoints.Count - 1; i++)
                {
                    var pointA = linePoints[i-1];
                    var pointB = linePoints[i];
                    var pointC = linePoints[i+1];
                    // Headings are compared as raw degree values without wrapping, so headings of
                    // 179 and -179 differ by 358.
                    double AB = MathHelper.ToDegrees((float)Math.Atan2(pointB.Y - pointA.Y, pointB.X - pointA.X));
                    double BC = MathHelper.ToDegrees((float)Math.Atan2(pointC.Y - pointB.Y, pointC.X - pointB.X));
                    var diff = AB - BC;
                    var absDiff = Math.Abs(diff);

                    // An interior point is kept only when the heading changes by more than about
                    // 0.025 degrees across it.
                    if(absDiff > 0.02500000037252903)
                    {
                        simplified.Add(pointB);
                        removedAnyByDirection = true;
                    }
                }
                // The first and last points are always kept.
                simplified.Add(linePoints.Last());
                linePoints = simplified;
            }
            return linePoints;
        }
    }
}
