/*
 * Draws and edits automation lanes in the sequencer. DrawProLane turns a lane's points into lower
 * and upper vertex rows measured in segments, at four per column. It fills the band between the
 * rows with a triangle strip through an orthographic BasicEffect, overlays the lane's stored trick
 * vertices as a line strip, and marks each point with small squares, highlighting the one nearest
 * the cursor. UpdateInputProLanes moves the cursor by segment, tracks a press-and-hold selection,
 * and writes points from the mouse height while Control is held. The clear, copy, paste and trick
 * edits work from the selection bounds and then rebuild the lane's automation system for every
 * segment of the song.
 */
using selbevex.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static selbevex.SongData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        public void DrawProLane(SelbevexCoreGame game, float chanHeight, float chanHeaderActualSize, int xScrollOffset, int yScrollOffset,
            float actualSliceWidth, Channel masterSongChannel, Rectangle channelPosition,
            Channel.AutomationLane automationLane)
        {


            // With no points there is nothing to anchor the band, and the end extension below
            // calls Last(), which would throw on an empty sequence.
            if (automationLane.AutomationPoints.Count == 0) { return; }
            List<VertexPositionColor> lineVertices = new List<VertexPositionColor>();
            List<VertexPositionColor> upperVertices = new List<VertexPositionColor>();
            List<VertexPositionColor> lowerVertices = new List<VertexPositionColor>();



            // Vertex X is in segments relative to the left edge of the view. With xScrollOffset 3
            // the offset is 12, so a point at segment 14 lands at x 2.
            float segmentOffset = xScrollOffset * 4;
            var multiplier = 1f;
                Color colUpper = Color.White * 0.1f;
                Color colLower = Color.White * 0.05f;
            foreach (var point in automationLane.AutomationPoints.OrderBy(x => x.Segment))
            {
                // Y is stored as 1 minus the value, so a value of 1 sits at the top of the lane (y
                // 0) and 0 at the bottom, matching the downward Y of the projection below.
                upperVertices.Add(new VertexPositionColor(new Vector3(point.Segment - segmentOffset, 1 - point.Upper, 0), colUpper));
                lowerVertices.Add(new VertexPositionColor(new Vector3(point.Segment - segmentOffset, 1 - point.Lower, 0), colLower));
            }

            //Failsafe to make it always reach the song's end
            var oldEnd = automationLane.AutomationPoints.OrderBy(x => x.Segment).Last();
            // Repeats the last point's values at the song's end, so the filled band stays flat
            // from the final point to the end of the song.
            float segmentEnd = game.MasterSong.SongLength * 4;
            upperVertices.Add(new VertexPositionColor(new Vector3(segmentEnd - segmentOffset, 1 - oldEnd.Upper, 0), colUpper));
            lowerVertices.Add(new VertexPositionColor(new Vector3(segmentEnd - segmentOffset, 1 - oldEnd.Lower, 0), colLower));

            //Build trick points
            for (int i = 0; i <= (numberOfVisibleColumns + 2) * 4; i++)
            {
                // i counts segments from the view's left edge, while VertexPoints is keyed by
                // absolute segment. The loop covers two columns beyond the visible ones, so strips
                // starting just off screen are still drawn.
                int iOffset = i + xScrollOffset * 4;

                if (automationLane.VertexPoints == null) { continue; }
                if (!automationLane.VertexPoints.ContainsKey(iOffset)) { continue; }

                var points = automationLane.VertexPoints[iOffset];
                if (points == null) { continue; }
                // A single vertex cannot form a line, so empty and one-vertex entries are skipped.
                if (points.Length <= 1) { continue; }

                // Stored trick vertices are relative to their own segment; adding i moves them
                // into view-relative segment space. The multiplier is 1, so colours pass through
                // unchanged.
                lineVertices.AddRange(points.Select(p => new VertexPositionColor(p.Position + new Vector3(i, 0, 0), p.Color * multiplier)).ToArray());
            }


            // One slice, which is one column, spans four segments, so this is the pixel width of
            // one vertex unit in X.
            float widthPerSegment = actualSliceWidth / 4;
            float chanHeaderActualSizeBasedOnScrolling = chanHeaderActualSize - scrollOffset;
            //draw channel lanes

            if (waveFormBasicEffect == null)
            {
                // The effect is created once and reused. Vertex colours are on and lighting is
                // off, so each vertex shows exactly its own colour.
                waveFormBasicEffect = new BasicEffect(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice)
                {
                    LightingEnabled = false,
                    VertexColorEnabled = true,
                };
            }

            // The screen size is expressed in vertex units: segments across and lane heights down.
            float widthScreen = SelbevexCoreGame.GameShortCut.rightEdge / widthPerSegment;
            float heightScreen = SelbevexCoreGame.GameShortCut.bottomEdge / chanHeight;

            // x and y are the lane's on-screen origin in those same units. For example, a
            // 200-pixel header with 10-pixel segments gives x = 20.
            float x = chanHeaderActualSizeBasedOnScrolling / widthPerSegment;
            float y = channelPosition.Y / chanHeight;

            // The projection runs from -x to widthScreen - x across and from -y down to
            // heightScreen - y, so vertex (0,0) lands on the lane's top-left pixel. One unit
            // equals widthPerSegment pixels across and chanHeight pixels down.
            waveFormBasicEffect.World = Matrix.CreateOrthographicOffCenter(-x, widthScreen - x, heightScreen - y, -y, 0, 1);

            // The tinted lane background goes into the still-open sprite batch.
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, channelPosition, automationLane.Color * 0.13f);

            // Ending the batch flushes the background before the raw primitives are drawn, so it
            // ends up beneath them.
            Solids.SpriteBatchManager.EndBatch();

            // The pass must be applied to set the effect's state on the device before
            // DrawUserPrimitives.
            waveFormBasicEffect.CurrentTechnique.Passes[0].Apply();
            if (lineVertices.Count > 1)
            {
                // A line strip of n vertices draws n - 1 lines.
                Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.DrawUserPrimitives(PrimitiveType.LineStrip, lineVertices.ToArray(), 0, lineVertices.Count() - 1);
            }
            List<VertexPositionColor> lines = new List<VertexPositionColor>();
            // The lower and upper rows are built together and have equal length. Interleaving them
            // makes each pair of neighbouring points a quad of two triangles.
            for (int i = 0; i < upperVertices.Count; i++)
            {
                lines.Add(lowerVertices[i]);
                lines.Add(upperVertices[i]);
            }
            // 2n vertices give 2n - 2 triangles. There is always at least one point plus the end
            // extension, so the strip has at least four vertices.
            Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, lines.ToArray(), 0, lines.Count - 2);

            // Finds the point to highlight under the cursor.
            var cursorPoint = automationLane.NearestPoint(CursorSegment);

            //Check if this is indeed the correct lane

            if (game.MasterSong.LaneHolders != null)
            {
                // The highlight is dropped when the holder on the cursor's row is null or holds
                // another lane, so only the lane under the cursor shows a red point.
                if (CursY < game.MasterSong.LaneHolders.Count)
                {
                    if (!(game.MasterSong.LaneHolders[CursY] != null && CursY < game.MasterSong.LaneHolders.Count)
                        || game.MasterSong.LaneHolders[CursY].Lane != automationLane)
                    {
                        cursorPoint = null;
                    }
                }
            }
            // The batch reopens so the point markers can be drawn as sprites.
            Solids.SpriteBatchManager.StartBatch();
            foreach (var u in lowerVertices)
            {
                // Converts the vertex back to pixels: segments times widthPerSegment, and the lane
                // fraction times chanHeight, offset by the channel rectangle.
                var vect = new Vector2(actualSliceWidth / 4 * u.Position.X, chanHeight * u.Position.Y) + channelPosition.ToVector2();
                float multiply = 0.25f;
                Color color = Color.White;
                // Adding segmentOffset back gives the absolute segment, which is compared exactly
                // with the nearest point's segment.
                if (cursorPoint != null)
                    if (u.Position.X + segmentOffset == cursorPoint.Segment)
                    {
                        multiply = 1f;
                        color = Color.Red;
                    }
                // A 5×5 black square under a 3×3 coloured one makes an outlined dot centred on the
                // point. It is dimmed to 25% unless it is the highlighted point.
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                                                        new Rectangle((int)vect.X - 2, (int)vect.Y - 2, 5, 5), Color.Black * multiply);
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                                                        new Rectangle((int)vect.X - 1, (int)vect.Y - 1, 3, 3), color * multiply);
            }
            // Same markers for the upper row, which includes the end-extension vertex.
            foreach (var u in upperVertices)
            {
                var vect = new Vector2(actualSliceWidth / 4 * u.Position.X, chanHeight * u.Position.Y) + channelPosition.ToVector2();
                float multiply = 0.25f;
                Color color = Color.White;
                if (cursorPoint != null)
                    if (u.Position.X + segmentOffset == cursorPoint.Segment)
                    {
                        multiply = 1f;
                        color = Color.Red;
                    }
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                                                        new Rectangle((int)vect.X - 2, (int)vect.Y - 2, 5, 5), Color.Black * multiply);
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                                                        new Rectangle((int)vect.X - 1, (int)vect.Y - 1, 3, 3), color * multiply);
            }
            // Flushes the markers and reopens the batch, leaving it open as the caller had it on
            // entry.
            Solids.SpriteBatchManager.EndBatch();
            Solids.SpriteBatchManager.StartBatch();



        }
        /// <summary>
        /// Creates a list of vertices from a list of points where every point is strokes a thickness of "thickness".
        /// </summary>
        private List<VertexPositionColor> GetTriangleStrip(Vector3[] points, float thickness)
        {
            // Each consecutive pair of points produces four vertices. With fewer than two points
            // the result is empty.
            Vector3 previousPoint = Vector3.Zero;
            List<VertexPositionColor> result = new List<VertexPositionColor>();
            for (int i = 0; i < points.Length; i++)
            {
                if (i == 0)
                {
                    previousPoint = points[0];
                    continue;
                }

                // The direction between the pair is crossed with +Z to get a unit perpendicular in
                // the XY plane. For (0,0,0) to (1,0,0), delta is (-1,0,0) and the perpendicular is
                // (0,1,0).
                Vector3 pointDelta = previousPoint - points[i];
                pointDelta.Normalize();
                Vector3 faceDirection = Vector3.Cross(pointDelta, Vector3.UnitZ);

                faceDirection.Normalize();


                // Thickness is applied to each side, so the stroke is twice its width. In the
                // example above with thickness 0.5, the vertices are (0,±0.5) and (1,±0.5).
                Vector3 point1 = previousPoint + (faceDirection * thickness);
                Vector3 point2 = previousPoint - (faceDirection * thickness);
                Vector3 point3 = points[i] + (faceDirection * thickness);
                Vector3 point4 = points[i] - (faceDirection * thickness);

                result.Add(new VertexPositionColor(point1, Color.Black));
                result.Add(new VertexPositionColor(point2, Color.Black));
                result.Add(new VertexPositionColor(point3, Color.Black));
                result.Add(new VertexPositionColor(point4, Color.Black));

                // Carries the end of this piece forward as the start of the next.
                previousPoint = points[i];
            }
            return result;
        }

        public void SetCursorSegment(float p)
        {
            // Inverse of the column-and-subposition split: 9.7 floors to 9, giving subposition 1
            // in column 2.
            int pval = (int)Math.Floor(p);
            cursXSubPos = pval % 4;
            CursX = (int)Math.Floor((double)pval / 4);
        }



        public bool UpdateInputProLanes(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {

            // Unless the position is locked, each step adds 4 / (sliceWidth × zoom). With
            // sliceWidth 40 and zoom 1 that is 0.1, so ten steps move the cursor one segment; when
            // locked, every step moves a segment.
            float temporalWidth = sliceWidth * HorizontalZoom;
            float temporalMultipler = 4 / temporalWidth;
            float multiplier = lockPosition ? 1 : temporalMultipler;


            if (inputState.CursorRight)
            {
                cursXUnlockedPosition += multiplier;
                if (cursXUnlockedPosition >= 1)
                {
                    // The accumulator resets to 0 instead of keeping the remainder. Subposition 3
                    // wraps into the next column at 0.
                    cursXUnlockedPosition = 0;
                    cursXSubPos++;
                    if (cursXSubPos > 3)
                    {
                        CursX++;
                        cursXSubPos = 0;
                    }

                }
                System.Diagnostics.Debug.WriteLine(CursX);
                System.Diagnostics.Debug.WriteLine(cursXSubPos);
                System.Diagnostics.Debug.WriteLine(cursXUnlockedPosition);
            }

            if (inputState.CursorLeft)
            {

                cursXUnlockedPosition -= multiplier;
                if (cursXUnlockedPosition < 0)
                {
                    // Moving left from subposition 0 goes to subposition 3 of the previous column.
                    // At column 0 the cursor stays at 0.
                    cursXUnlockedPosition = 0;
                    cursXSubPos--;
                    if (cursXSubPos < 0)
                    {
                        if (CursX > 0)
                        {
                            CursX--;
                            cursXSubPos = 3;
                        }
                        else
                        {
                            cursXSubPos = 0;
                        }

                    }

                }
                System.Diagnostics.Debug.WriteLine(CursX);
                System.Diagnostics.Debug.WriteLine(cursXSubPos);
                System.Diagnostics.Debug.WriteLine(cursXUnlockedPosition);

            }
            //ProLanes editing 

            bool newMCBoth = inputState.IsMouseButtonDown(MouseButtons.RightMouse) && inputState.IsKeyboardKeyDown(Keys.LeftControl);
            // Control plus either mouse button means drawing points. newMCBoth separates the
            // right-button case and is passed on to SetPoint.
            bool mcBoth = (inputState.IsMouseButtonDown(MouseButtons.LeftMouse) && inputState.IsKeyboardKeyDown(Keys.LeftControl)) || newMCBoth;





            // Right click without Control, or the gamepad Y button, opens the lane menu. The flag
            // is true only when a valid selection is on the cursor's row and the cursor lies
            // inside it.
            if ((!newMCBoth) && inputState.IsComboButtonJustPressed(new ComboInput() { MouseButton = MouseButtons.RightMouse, GamePadButton = Buttons.Y }))
            {
                Menus.ProLanesMenu.Open(game, this, inputState, proLanesSelectionValid && CursY == proLanesSelectionChannelNumber
                    && CursorSegment >= proLanesSelectionLeft && CursorSegment <= proLanesSelectionRight,
                    game.MasterSong.LaneHolders[CursY], hasCopyBuffer);
            }
            if (!mcBoth)
            {


                // A fresh press sets the selection anchor and invalidates any old selection, so a
                // quick click moves the anchor without selecting.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { MouseButton = MouseButtons.LeftMouse, GamePadButton = Buttons.A }))
                {

                    proLanesSelectionStartSegment = CursorSegment;
                    proLanesSelectionStarted = DateTime.Now;
                    proLanesSelectionValid = false;
                    proLanesSelectionChannelNumber = CursY;
                }

                // Only after 200 ms of holding does the end follow the cursor and the selection
                // become valid.
                if ((DateTime.Now - proLanesSelectionStarted).TotalMilliseconds > 200)
                {

                    if (inputState.IsComboButtonDown(new ComboInput() { MouseButton = MouseButtons.LeftMouse, GamePadButton = Buttons.A }))
                    {
                        proLanesSelectionEndSegment = CursorSegment;
                        proLanesSelectionValid = true;

                    }
                }
            }

            if (inputState.MouseActive)
            {
                //Gets the mouse position
                Vector2 vnA = inputState.CurrentState.MouseState.Position.ToVector2();
                // Makes the mouse position relative to the grid, below the header and right of the
                // channel headers.
                vnA -= new Vector2(channelHeaderActualSize, headerSize);
                if (vnA.X >= 0 && vnA.Y >= 0)
                {
                    // The integer part is the absolute lane, counting the scroll; the fraction is
                    // the position within it. For example, y = 90 with 40-pixel rows (lane plus
                    // gap) and no scroll gives 2.25.
                    float relativeLane = vnA.Y / (actualChannelHeight + channelGap) + YScrollOffset;
                    if (!mcBoth)
                    {
                        // While drawing, the row stays fixed so that dragging over other lanes
                        // keeps editing the same lane.
                        CursY = (int)relativeLane;
                    }
                    if (CursY == (int)relativeLane)
                    {
                        // The height is inverted to match drawing: 2.25 on row 2 gives 0.75, a
                        // quarter of the way down.
                        ySubPos = 1 - (relativeLane - CursY);
                    }
                    else
                    {
                        // When the mouse is outside the fixed row, the value clamps to 1 above it
                        // and 0 below it.
                        if ((int)relativeLane < CursY) ySubPos = 1;
                        if ((int)relativeLane > CursY) ySubPos = 0;
                    }


                }



                if (mcBoth)
                {
                    if (currentLane != null)
                    {
                        // The point is written at the cursor segment with the mouse-derived
                        // height.
                        currentLane.SetPoint(CursorSegment, ySubPos, newMCBoth);
                    }
                }

            }






            // Clamps the cursor into the grid after mouse and key moves. The method always returns
            // false.
            if (CursX < 0) { CursX = 0; }
            if (CursY < 0) { CursY = 0; }
            if (CursY > channelLanes(game.MasterSong) - 1) { CursY = channelLanes(game.MasterSong) - 1; }
            return false;
        }
        public void ProLanesClearPoints(DummyChannelHolder holder)
        {
            // The selection ends may be in either order after a leftward drag, so they are ordered
            // first.
            SanitizeAutomationStartAndEnd();
            if (!proLanesSelectionValid) { return; }
            if (holder.Lane == null) { return; }
            Channel.AutomationLane lane = holder.Lane;
            // Every point whose segment lies within the selection, bounds included, is removed.
            lane.AutomationPoints.RemoveAll(p => p.Segment >= proLanesSelectionLeft && p.Segment <= proLanesSelectionRight);
            for (int i = 0; i < SelbevexCoreGame.GameShortCut.MasterSong.SongLength * 4; i++)
            {
                // The automation system is rebuilt for each segment of the song after the edit.
                lane.BuildAutomationSystem(i, 0.03125f);
            }
        }
        public void SanitizeAutomationStartAndEnd()
        {
            // Swaps the ends when needed: start 12 and end 5 become 5 and 12.
            float start = Math.Min(proLanesSelectionStartSegment, proLanesSelectionEndSegment);
            float end = Math.Max(proLanesSelectionStartSegment, proLanesSelectionEndSegment);
            proLanesSelectionStartSegment = start;
            proLanesSelectionEndSegment = end;
        }
        public void ProLanesCopyPoints(DummyChannelHolder holder)
        {
            SanitizeAutomationStartAndEnd();
            if (!proLanesSelectionValid) { return; }
            if (holder.Lane == null) { return; }
            // Copies are stored relative to the selection start with new Ids. A point at 10 in a
            // selection starting at 8 is buffered at 2.
            ProLanesCopyBuffer = proLanesSelectedPoints.Select(x => new Channel.AutomationLane.AutomationPoint()
            {
                Segment = x.Segment - proLanesSelectionStartSegment,
                TrickShift = x.TrickShift,
                Trick = x.Trick,
                TrickSpeed = x.TrickSpeed,
                Upper = x.Upper,
                Lower = x.Lower,
                Id = Guid.NewGuid()
            }).ToList();
            // The buffer length sets how far a paste clears and how far it moves the cursor.
            proLanesCopyBufferLength = proLanesSelectionEndSegment - proLanesSelectionStartSegment;
        }
        public void ProLanesClearPointsInSelectedArea(DummyChannelHolder holder)
        {
            SanitizeAutomationStartAndEnd();
            if (!proLanesSelectionValid) { return; }
            if (holder.Lane == null) { return; }
            // The selection is copied into a list first, so the removals work from a fixed list.
            var toRemove = proLanesSelectedPoints.ToList();
            foreach (var point in toRemove)
            {
                holder.Lane.AutomationPoints.Remove(point);
            }
            for (int i = 0; i < SelbevexCoreGame.GameShortCut.MasterSong.SongLength * 4; i++)
            {
                holder.Lane.BuildAutomationSystem(i, 0.03125f);
            }
        }
        public void ProLanesPastePoints(DummyChannelHolder holder)
        {
            SanitizeAutomationStartAndEnd();
            if (holder.Lane == null) { return; }
            // Points on the target span from the cursor to the cursor plus the buffer length, ends
            // included, are removed before pasting.
            var toRemove = holder.Lane.AutomationPoints.Where(y => y.Segment >= CursorSegment && y.Segment <= (CursorSegment + proLanesCopyBufferLength)).ToList();
            foreach (var point in toRemove)
            {
                holder.Lane.AutomationPoints.Remove(point);
            }
            holder.Lane.RemoveDupes();

            // Buffered offsets are shifted to the cursor with new Ids. An offset of 2 at cursor 20
            // becomes segment 22.
            holder.Lane.AutomationPoints.AddRange(ProLanesCopyBuffer.Select(x => new Channel.AutomationLane.AutomationPoint()
            {
                Segment = x.Segment + CursorSegment,
                TrickShift = x.TrickShift,
                Trick = x.Trick,
                TrickSpeed = x.TrickSpeed,
                Upper = x.Upper,
                Lower = x.Lower,
                Id = Guid.NewGuid()
            }));
            // Moves the cursor to the end of the pasted span, ready for a repeat paste.
            SetCursorSegment(CursorSegment + proLanesCopyBufferLength);
            holder.Lane.RemoveDupes();
            for (int i = 0; i < SelbevexCoreGame.GameShortCut.MasterSong.SongLength * 4; i++)
            {
                holder.Lane.BuildAutomationSystem(i, 0.03125f);
            }
        }
        public void EnsureValidActiveActiveLane(Channel channel)
        {
            // With effectors present and no active one named, the first becomes active. A null or
            // empty list changes nothing.
            if (channel.Effectors != null && channel.Effectors.Count > 0)
            {
                if (string.IsNullOrWhiteSpace(channel.ActiveEffector))
                {
                    channel.ActiveEffector = channel.Effectors.First().EffectorName;
                }
            }
        }
        private void SetProLanesTrick(SelbevexCoreGame game, int argIndex)
        {
            // The ordered selection is used only to check whether points already exist at the
            // exact start and end segments.
            List<SongData.Channel.AutomationLane.AutomationPoint> points = proLanesSelectedPoints.OrderBy(x => x.Segment).ToList();
            System.Diagnostics.Debug.WriteLine("Setting trick on " + proLanesSelectedPoints.Count + " points");
            System.Diagnostics.Debug.WriteLine("from " + proLanesSelectionStartSegment + " to " + proLanesSelectionEndSegment);
            //First we want to make sure there's an interpolation point at the start and end positions.
            if (points.All(x => x.Segment != proLanesSelectionStartSegment))
            {
                //Starts don't have an interpolation point there, let's ensure it has.
                float upper = game.MasterSong.LaneHolders[(int)proLanesSelectionChannelNumber].Lane.PointAtSegment(proLanesSelectionStartSegment, false);
                // A missing boundary point takes the lane's current upper and lower values at that
                // segment, so inserting it leaves the shape unchanged.
                float lower = game.MasterSong.LaneHolders[(int)proLanesSelectionChannelNumber].Lane.PointAtSegment(proLanesSelectionStartSegment, true);
                var newPoint = new Channel.AutomationLane.AutomationPoint()
                {
                    Id = Guid.NewGuid(),
                    Lower = lower,
                    Upper = upper,
                    Segment = proLanesSelectionStartSegment,
                };
                SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].Lane.AutomationPoints.Add(newPoint);
            }
            if (points.All(x => x.Segment != proLanesSelectionEndSegment))
            {
                //Ends don't have an interpolation point there, let's ensure it has.
                float upper = game.MasterSong.LaneHolders[(int)proLanesSelectionChannelNumber].Lane.PointAtSegment(proLanesSelectionEndSegment, false);
                float lower = game.MasterSong.LaneHolders[(int)proLanesSelectionChannelNumber].Lane.PointAtSegment(proLanesSelectionEndSegment, true);
                var newPoint = new Channel.AutomationLane.AutomationPoint()
                {
                    Id = Guid.NewGuid(),
                    Lower = lower,
                    Upper = upper,
                    Segment = proLanesSelectionEndSegment,
                };
                SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].Lane.AutomationPoints.Add(newPoint);
            }

            // proLanesSelectedPoints is read again after the boundary inserts, and the count is
            // logged.
            points = proLanesSelectedPoints.OrderBy(x => x.Segment).ToList();
            System.Diagnostics.Debug.WriteLine("Confirming as " + points.Count + " points");
            foreach (var pt in points)
            {
                // Every point except the last gets the trick index and speed 4. The last point is
                // left unchanged, so the trick covers the spans up to it.
                if (pt != points.Last())
                {
                    pt.Trick = argIndex;
                    pt.TrickSpeed = 4;
                }
            }
            // Rebuilds the current lane for every segment so the new tricks take effect.
            for (int i = 0; i < game.MasterSong.SongLength * 4; i++)
            {
                currentLane.BuildAutomationSystem(i, 0.03125f);
            }
        }
        public bool IsActive { get; set; }
        public SequencerMode RevertMode { get; set; }

        /// <summary>
        /// Top-left corner of the cursor rectangle.
        /// </summary>
        private Vector2 cursorPosition => new Vector2(cursorRectangle.X, cursorRectangle.Y);
        public float VerticalZoom
        {
            get => verticalZoom;
            set
            {
                verticalZoom = value;
                // The check may assign through the property again; by then the value is 0.5, so
                // the recursion stops.
                SanityCheckZoom();
            }
        }

        public float HorizontalZoom
        {
            get => horizontalZoom;
            set
            {
                horizontalZoom = value;
                SanityCheckZoom();
            }
        }

        /// <summary>
        /// Checks that zoom doesn't go below 50%
        /// </summary>
        public void SanityCheckZoom()
        {
            // Both zooms are raised to at least 0.5: a value of 0.3 becomes 0.5.
            if (VerticalZoom < 0.5f)
            {
                VerticalZoom = 0.5f;
            }
            if (HorizontalZoom < 0.5f)
            {
                HorizontalZoom = 0.5f;
            }
        }
        /// <summary>
        /// 40 pixels, plus 30 more for the menu bar when Mac menus and mouse mode are on outside
        /// playback.
        /// </summary>
        private float headerSize
            => 40
            + ((SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && MouseMode && Mode != SequencerMode.PlayBack) ? 30 : 0);

        public int CursY
        {
            get => _cursY;
            set
            {
                _cursY = value;
                // Keyboard moves scroll one row to keep the cursor out of the top and bottom
                // thirds. With 9 visible rows, it scrolls when CursY exceeds offset + 6 or drops
                // below offset + 3. Click-driven moves skip this check for the one assignment the
                // flag covers.
                if (!yposFromAClick)
                {
                    if (CursY > YScrollOffset + NumberOfVisibleChannels - (NumberOfVisibleChannels / 3))
                    {
                        YScrollOffset++;
                    }
                    if (CursY < YScrollOffset + (NumberOfVisibleChannels / 3))
                    {
                        YScrollOffset--;
                    }
                }
                // The negative clamp comes after scrolling, so the scroll test sees the unclamped
                // value.
                if (_cursY < 0) _cursY = 0;
                yposFromAClick = false;
            }
        }

        public int CursX
        {
            get => _cursX;
            set
            {
                // Clamps to column 0, then lets HandleHorizontalScreenBoundsForCursor respond to
                // the new column.
                _cursX = value;
                if (_cursX < 0) _cursX = 0;
                HandleHorizontalScreenBoundsForCursor();
            }
        }
    }

}
