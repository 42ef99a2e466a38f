/*
 * Keeps a polyline of coloured points, thins out collinear runs, and draws the result as a line
 * strip through one BasicEffect shared by every list. Points are usually in screen pixels. The
 * parameterless Draw may simplify them and then calls the rectangle Draw, which scales positions
 * into 0..1 space using GameShortCut.rightEdge and bottomEdge. The rectangle Draw ends the
 * SpriteBatch, draws raw primitives, and restarts the batch. MoveToFractional and TranslatedPoints
 * convert between pixel and fractional coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selbevex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static selbevex.SelbevexCoreGame;

namespace selbevex.Helpers
{
    public class ColouredLinePointList
    {
        public List<ColouredLinePoint> Points = new List<ColouredLinePoint>();
        /// <summary>
        /// Created lazily on the first draw. Its World matrix maps x from 0..1 left to right and y
        /// from 0..1 top to bottom, which matches the fractions the rectangle Draw produces.
        /// </summary>
        public static BasicEffect BasicEffect;
        
        /// <summary>
        /// Runs up to 12 passes, and only while the previous pass dropped a point and more than 8
        /// points remain. The first point and the last two points always survive a pass.
        /// </summary>
        public void Simplify()
        {
            var iterations = 0;
            var removedAnyByDirection = true;
            while(removedAnyByDirection && Points.Count > 8 && iterations < 12)
            {
                iterations++;
                removedAnyByDirection = false;

                // Consecutive exact duplicates are removed first, because a zero-length segment
                // has no direction that can be normalized.
                var pointsNoDupes = Points.Where((v, i) => i == 0 || (i > 0 && (
                    Math.Abs(Points[i-1].Position.X - v.Position.X) > 0 ||
                    Math.Abs(Points[i-1].Position.Y - v.Position.Y) > 0
                ))).ToList();

                if (pointsNoDupes.Count < 2)
                {
                    Points = pointsNoDupes;
                    break;
                }

                var linePoints = new List<ColouredLinePoint>();
                linePoints.Add(pointsNoDupes[0]);
                // The loop stops three points before the end so that pointD always exists. The
                // final two points are appended after the loop.
                for (var i = 1; i < pointsNoDupes.Count - 2; i++)
                {
                    var pointA = pointsNoDupes[i-1];
                    var pointB = pointsNoDupes[i];
                    var pointC = pointsNoDupes[i+1];
                    var pointD = pointsNoDupes[i+2];
                    //line ab, line bc, line cd
                    Vector2 ab = Vector2.Normalize(pointA.Position - pointB.Position);
                    Vector2 bc = Vector2.Normalize(pointB.Position - pointC.Position);
                    Vector2 cd = Vector2.Normalize(pointC.Position - pointD.Position);
                    
                    //deltaX
                    var dx1 = Math.Abs(ab.X - bc.X);
                    var dx2 = Math.Abs(bc.X - cd.X);
                    //deltaY
                    var dy1 = Math.Abs(ab.Y - bc.Y);
                    var dy2 = Math.Abs(bc.Y - cd.Y);
                    
                    // B is dropped only when segments AB, BC and CD all point the same way, within
                    // 0.0001 per component. For example, (0,0),(1,0),(2,0),(3,0) all give
                    // direction (-1,0). Nothing is dropped until more than 6 points have been
                    // kept. Neighbours are always taken from the pass's input list, not from the
                    // points kept so far.
                    if(dx1 < 0.0001 && dy1 < 0.0001 && dx2 < 0.0001 && dy2 < 0.0001 && linePoints.Count > 6)
                    {
                        removedAnyByDirection = true;
                        //drop this point
                    }
                    else
                    {
                        linePoints.Add(pointB);
                    }
                }

                linePoints.Add(pointsNoDupes[pointsNoDupes.Count - 2]);
                linePoints.Add(pointsNoDupes[pointsNoDupes.Count - 1]);
                Points = linePoints;
            }
        }

        /// <summary>
        /// Modifies the existing points in place. Float division means a zero width or height gives
        /// infinities rather than an exception.
        /// </summary>
        public void MoveToFractional(int width, int height)
        {
            foreach (var point in Points)
            {
                point.Position = new Vector2(point.Position.X / width, point.Position.Y / height);
            }
        }

        /// <summary>
        /// When upDownColor is given, two copies of the line are drawn one pixel above and one
        /// pixel below before the main line, so the main line ends up on top.
        /// </summary>
        public void Draw(Color? overrideColor = null, Color? upDownColor = null)
        {
            if (Points.Count > 6)
            {
                Simplify();
            }

            if (upDownColor.HasValue)
            {
                Draw(new Rectangle(0, -1, GameShortCut.rightEdge, GameShortCut.bottomEdge), upDownColor);
                Draw(new Rectangle(0, 1, GameShortCut.rightEdge, GameShortCut.bottomEdge), upDownColor);
            }
            Draw(new Rectangle(0, 0, GameShortCut.rightEdge, GameShortCut.bottomEdge), overrideColor);
        }

        public void Draw(Rectangle context, Color? overrideColor = null, bool? inverted = false, int sizeOveride = 8, bool? rainbowMode = false)
        {
            if (Points.Count > 1)
            {
                var vertexPoints = new List<VertexPositionColor>();
                // With rightEdge 1000, context X=100 and Width=500, a point at X=400 maps to 0.1 +
                // 0.4*0.5 = 0.3. A full-screen context gives scale 1 and offset 0.
                var deltaWidth = (float)context.Width / GameShortCut.rightEdge;
                var deltaHeight = (float)context.Height / GameShortCut.bottomEdge;
                var offsetX = (float)context.X / GameShortCut.rightEdge;
                var offsetY = (float)context.Y / GameShortCut.bottomEdge;

                for (var i = 0; i < Points.Count; i++)
                {
                    var point = Points[i];
                    var _color = point.Color;

                    if (overrideColor != null)
                    {
                        _color = overrideColor.Value;
                    }

                    // Rainbow mode takes priority over overrideColor. The colour is chosen from
                    // the point's horizontal screen fraction.
                    if (rainbowMode != null && rainbowMode.Value)
                    {
                        _color = ColorHelpers.ToRedToGreenColor(point.Position.X / GameShortCut.rightEdge);
                    }

                    vertexPoints.Add(new VertexPositionColor
                    {
                        Position = new Vector3(
                            offsetX + (point.Position.X / GameShortCut.rightEdge) * deltaWidth,
                            offsetY + (point.Position.Y / GameShortCut.bottomEdge) * deltaHeight,
                            0.0f
                        ),
                        Color = _color
                    });
                }

                if (BasicEffect == null)
                {
                    BasicEffect = new BasicEffect(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice);
                    BasicEffect.LightingEnabled = false;
                    BasicEffect.VertexColorEnabled = true;
                    BasicEffect.World = Matrix.CreateOrthographicOffCenter(0, 1, 1, 0, 0, 1);
                }

                // Raw primitives cannot be drawn inside an active SpriteBatch, so the batch is
                // ended here. It is restarted afterwards with Begin's default settings.
                Solids.SpriteBatchManager.SpriteBatch.End();
                foreach (EffectPass pass in BasicEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // A line strip of n vertices has n-1 segments, which is why this path requires
                    // at least two points.
                    Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.DrawUserPrimitives(
                            PrimitiveType.LineStrip,
                            vertexPoints.ToArray(), 0, vertexPoints.Count() - 1
                    );
                }

                Solids.SpriteBatchManager.SpriteBatch.Begin();
            }
        }

        /// <summary>
        /// Builds new point objects and leaves this list untouched. Fractions become pixels inside
        /// context: X=0.25 with Width=400 and context X=10 gives 110.
        /// </summary>
        public ColouredLinePointList TranslatedPoints(Rectangle context)
        {
            return new ColouredLinePointList() {
                Points = Points.Select(x => new ColouredLinePoint() {
                    Color = x.Color,
                    Position = new Vector2(context.X + (float)Math.Floor(x.Position.X * context.Width), context.Y + (float)Math.Floor(x.Position.Y * context.Height))
                }).ToList()
            };
        }

        /// <summary>
        /// This is a reference type, so simplified lists and the original list share the same point
        /// objects, and MoveToFractional's changes are visible through both.
        /// </summary>
        public class ColouredLinePoint
        {
            public Color Color { get; set; }
            public Vector2 Position { get; set; }

            /// <summary>
            /// Color keeps its default all-zero value here, which is transparent black.
            /// </summary>
            public ColouredLinePoint() // serializer
            {
            }

            public ColouredLinePoint(float x, float y)
            {
                Color = Color.White;
                Position = new Vector2(x, y);
            }

            public ColouredLinePoint(float x, float y, Color color)
            {
                Color = color;
                Position = new Vector2(x, y);
            }

            public ColouredLinePoint(Vector2 position, Color color)
            {
                Color = color;
                Position = new Vector2(position.X, position.Y);
            }
        }
    }
}
