/*
 * Renders the sequencer's audio visualiser, and also holds the cloud "save as" dialog and the
 * drawing of the pro-lane (automation) cursor and selection. Each frame, CalcVizData or
 * CalcVizData2 pulls audio samples, feeds them to spectrumProvider and stores line lists in
 * playbackLines and wfplaybackLines. PreDrawVis then renders into one of two ping-pong render
 * targets, redrawing the other target scaled and rotated underneath the new lines so that fading
 * trails build up. DrawViz2 draws a feedback target, wraps the lines into filled circles through
 * ToCircular, and overlays a progress bar, the song title and a logo. These methods share
 * vizRTToggle, previousViz1/2, timeStated, playbackLines and basicEffect. DrawViz expects a sprite
 * batch to be open on entry, while PreDrawVis and DrawViz2 open and close their own.
 */
using selbevex.Helpers;
using selbevex.Screens.Menus;
using selbevex.Screens.Sequencer.Spectrum;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static selbevex.SongData;
using Color = Microsoft.Xna.Framework.Color;
using SongData = selbevex.SongData;

namespace selbevex.Screens
{
    public partial class SequencerScreen: IInputableScreen
    {
        /// <summary>
        /// Live-playback form: draws to the back buffer. It picks a background from the loop block
        /// under the playhead, and stops the song once its length has passed unless looping is on.
        /// It is entered with a batch open and leaves one open again for the caller.
        /// </summary>
        public void DrawViz(SelbevexCoreGame game, ColouredLinePointList playbackLines, VizDisplayMode vizDisplay)
        {
            // The batch is closed before the render target changes, because the target can't be
            // switched mid-batch.
            Solids.SpriteBatchManager.EndBatch();
            var gd = Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice;
            timeStated = game.AudioCore.PlaybackStartedTime;

            int rightEdge = game.rightEdge;
            int bottomEdge = game.bottomEdge;
            // A null target sends all drawing in this method to the back buffer.
            gd.SetRenderTarget(null);

            gd.Clear(Color.Black);

            // This is wall-clock time since playback began, so it keeps growing across loops; the
            // stop check below only matters when looping is off.
            var timeRunning = DateTime.Now - game.AudioCore.PlaybackStartedTime;
            if (timeRunning > game.MasterSong.SongLengthTimeSpan && !game.Settings.LoopSong)
            {
                RequestedMode = SequencerMode.LoopEditor;
                game.StopSong();
            }

            // TotalMinutes times BPM gives beats, and four beats make one slice. Example: at 120
            // BPM after 10 s, 1/6 min × 120 = 20 beats, which is 5 slices, so c = 5.
            double minsElapsed = timeRunning.TotalMinutes * game.MasterSong.BPM;
            double slicesPlayed = minsElapsed / 4.0;

            var c =  (int)Math.Floor(slicesPlayed);
            var block = game.MasterSong.SafeGetBlock(c, game.MasterSong.MasterChannel);


            // The fallback background is whichever value the VizBgs dictionary enumerates first;
            // it is used when no block or loop is found.
            Texture2D vizbg = Solids.VizBgs.Values.First();

            var zero = 0 ;
            if(block != null && block.BetterLoop != null)
            {
                // The block's loop value keys the background texture, and its Slice is later cast
                // to the display mode passed to DrawViz2.
                var cc = block.BetterLoop.Value;
                vizbg = Solids.VizBgs[cc];
                zero = block.Slice;

            }

            Solids.SpriteBatchManager.StartBatch();
            // The background is stretched over the whole screen and faded by overideFadeOpacity.
            Solids.SpriteBatchManager.SpriteBatch.Draw(vizbg, new Rectangle(0, 0, rightEdge, bottomEdge), Color.White * overideFadeOpacity);
            Solids.SpriteBatchManager.EndBatch();


            // Peak hold with slow decay: a louder lp replaces flp at once, otherwise flp eases 1%
            // toward zero each frame (0.5 becomes 0.495).
            flp = lp > flp ? lp : MathHelper.Lerp(flp, 0, 0.01f);
            DateTime DateTimeNow = DateTime.Now;
            DrawViz2( (VizDisplayMode)zero, DateTimeNow, rightEdge, bottomEdge,  lp);
            DrawViz2( (VizDisplayMode)zero, DateTime.Now, game.rightEdge, game.bottomEdge,  lp);
            
            // Reopens the batch so the caller finds one open, as it was on entry.
            Solids.SpriteBatchManager.StartBatch();
        }

        // DrawViz at a given time and size, into the render target already set (the form VizVideoGenerator calls for each video frame)
        public void DrawViz(SelbevexCoreGame game, ColouredLinePointList playbackLines, VizDisplayMode vizDisplay, DateTime DateTimeNow, int rightEdge, int bottomEdge)
        {
            // Same batch bracketing as the live form: close on entry, reopen before returning.
            Solids.SpriteBatchManager.EndBatch();
            timeStated = game.AudioCore.PlaybackStartedTime;
            DrawViz2(vizDisplay, DateTimeNow, rightEdge, bottomEdge, lp);
            Solids.SpriteBatchManager.StartBatch();
        }

        /// <summary>
        /// Renders one feedback frame from a wall-clock time: the previous frame is redrawn
        /// slightly zoomed, rotated and faded under the new lines. The CircurlarFFT rotation is
        /// derived from DateTimeNow against the playback start.
        /// </summary>
        public void PreDrawVis(SelbevexCoreGame game, ColouredLinePointList playbackLines, float lp, VizDisplayMode vizDisplay, DateTime DateTimeNow, int rightEdge, int bottomEdge)
        {
            // Set zoom level based on defined zoom mode, or mixing of modes
            float vizScale = 1.01f + (visZoomModifier * 0.5f);
            if (vizDisplay == VizDisplayMode.CircurlarFFT)
            {
                // The circular mode uses a much gentler zoom that grows with loudness. Example:
                // with visZoomModifier 0 and lp 0.5, the scale is 1.005.
                vizScale = 1f + (visZoomModifier * 0.03f) + (lp * 0.01f);
            }

            // Rotation
            float vizRot = 0f + visRotationModifier;

            // Feedback loop              
            float vizTransparency = (lp * 4f) + 0.5f;
            // The clamp keeps the opacity under 1 so old frames still fade out instead of piling
            // up for ever.
            if (vizTransparency > 0.9995f)
            {
                vizTransparency = 0.9995f;
            }

            // Flipping the toggle swaps the roles of the two targets: the one drawn into now is
            // read from on the next call.
            vizRTToggle = !vizRTToggle;


            Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.SetRenderTarget(vizRTToggle ? previousViz1 : previousViz2);
            // Clearing to transparent means only the faded copy and the new lines remain in the
            // target.
            Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.Clear(Color.Transparent);

            // An opaque blend makes the scaled copy overwrite the cleared target outright.
            Solids.SpriteBatchManager.StartBatch(BlendState.Opaque, SamplerState.LinearClamp);
            // Origin and position are both the screen centre, so scale and rotation pivot around
            // the middle.
            Solids.SpriteBatchManager.SpriteBatch.Draw(
                vizRTToggle ? previousViz2 : previousViz1,
                new Vector2(rightEdge / 2f, bottomEdge / 2f),
                null,
                Color.White * vizTransparency,
                vizRot,
                new Vector2(rightEdge / 2f, bottomEdge / 2f),
                vizScale, SpriteEffects.None, 1f);
            // With no lines yet, only the decayed copy of the previous frame is drawn.
            if (playbackLines != null)
            {
                if (vizDisplay == VizDisplayMode.CircurlarFFT)
                {
                    var time = DateTimeNow - game.AudioCore.PlaybackStartedTime;

                    double minsElapsed = time.TotalMinutes * game.MasterSong.BPM;
                    // Dividing beats by 64 gives one full turn of the circle per 64 beats; at 120
                    // BPM, 16 s is 32 beats, which is 0.5 of a turn, or 180°.
                    double slicesPlayed = minsElapsed / 64.0;

                    var c2 = ToCircular(playbackLines, slicesPlayed, 2);
                    c2.Draw(new Rectangle(0, 0, rightEdge, bottomEdge));
                }
                else
                {
                    playbackLines.Draw(new Rectangle(0, 0, rightEdge, bottomEdge));
                }

            }
            Solids.SpriteBatchManager.EndBatch();
        }
        /// <summary>
        /// Renders the same feedback frame, but the caller supplies the circle position as
        /// slicesPlayed instead of a time. The zoom factors are stronger, and WaveFormMirror keeps
        /// the previous frame at full opacity.
        /// </summary>
        public void PreDrawVis(SelbevexCoreGame game, ColouredLinePointList playbackLines, float lp, VizDisplayMode vizDisplay, double slicesPlayed, int rightEdge, int bottomEdge)
        {
            // Set zoom level based on defined zoom mode, or mixing of modes
            float vizScale = 1.02f + (visZoomModifier);
            if (vizDisplay == VizDisplayMode.CircurlarFFT)
            {
                vizScale = 1f + (visZoomModifier * 0.1f) + (lp * 0.1f);
            }

            // Rotation
            float vizRot = 0f + visRotationModifier;

            // Feedback loop              
            float vizTransparency = (lp * 4f) + 0.5f;
            if (vizTransparency > 0.9995f)
            {
                vizTransparency = 0.9995f;
            }

            if (vizDisplay == VizDisplayMode.WaveFormMirror)
            {
                // Full opacity means mirrored waveform trails never fade, and only the zoom moves
                // them outward.
                vizTransparency = 1.0f;
            }

            vizRTToggle = !vizRTToggle;


            Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.SetRenderTarget(vizRTToggle ? previousViz1 : previousViz2);
            Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.Clear(Color.Transparent);

            // No sampler state is passed, unlike the LinearClamp used by the time-based form.
            Solids.SpriteBatchManager.StartBatch(BlendState.Opaque, null);
            Solids.SpriteBatchManager.SpriteBatch.Draw(
                vizRTToggle ? previousViz2 : previousViz1,
                new Vector2(rightEdge / 2f, bottomEdge / 2f),
                null,
                Color.White * vizTransparency,
                vizRot,
                new Vector2(rightEdge / 2f, bottomEdge / 2f),
                vizScale, SpriteEffects.None, 1f);
            if (playbackLines != null)
            {
                if (vizDisplay == VizDisplayMode.CircurlarFFT)
                {
                    var c2 = ToCircular(playbackLines, slicesPlayed, 2);
                    c2.Draw(new Rectangle(0, 0, rightEdge, bottomEdge));
                }
                else
                {
                    playbackLines.Draw(new Rectangle(0, 0, rightEdge, bottomEdge));
                }

            }
            Solids.SpriteBatchManager.EndBatch();
        }



        /// <summary>
        /// Wraps a line list into a closed ring around the screen centre. Each point's height sets
        /// its radius, and its index sets its angle, offset by the fractional part of slicesPlayed.
        /// An empty input gives an empty output.
        /// </summary>
        private ColouredLinePointList ToCircular(ColouredLinePointList input, double slicesPlayed, float peakRangeMultiplier = 2)
        {
            // Determine current segment angle based on slice played
            float angle = (float)((slicesPlayed - Math.Floor(slicesPlayed)) * 360f);

            // Center point
            int centerX = SelbevexCoreGame.GameShortCut.rightEdge / 2;
            // The centre comes from the game's own screen edges, not from any size passed to the
            // callers.
            int centerY = SelbevexCoreGame.GameShortCut.bottomEdge / 2;

            // Example: bottomEdge 1080 gives centerY 540, a base radius of 135 and, with
            // multiplier 2, up to 270 px extra.
            float baseRadius = (centerY) / 4f;
            float maxExtraRadius = baseRadius * peakRangeMultiplier;

            ColouredLinePointList output = new ColouredLinePointList();
            output.Points = new List<ColouredLinePointList.ColouredLinePoint>();

            for (int i = 0; i < input.Points.Count; i++)
            {
                var cpoint = input.Points[i];

                // Magnify the peak
                float peakValue = cpoint.Position.Y + 0.5f;
                peakValue = 1f - peakValue;
                peakValue *= 3;
                // Only the top is clamped. A Y above 0.5 gives a negative value, and cubing keeps
                // the sign, so such points fall inside the base radius.
                if (peakValue > 1)
                    peakValue = 1;

                // Cubing suppresses small values: Y 0.3 gives 0.6, which cubes to 0.216, only
                // about 58 px extra.
                peakValue = peakValue * peakValue * peakValue;

                // Offset radius based on peak we determined above                
                float radiusI = baseRadius + maxExtraRadius * peakValue;


                // Calculate the angle for this point
                float percentAround = (float)i / input.Points.Count;

                // Points are spread evenly around the full circle by index, then all rotated by
                // the playback angle.
                double adjustedAngle = (360f * percentAround + angle) % 360f;
                double angleInRadians = (adjustedAngle) * Math.PI / 180f;

                // Convert polar coordinates to Cartesian coordinates
                int x = (int)(centerX + radiusI * Math.Cos(angleInRadians));
                int y = (int)(centerY + radiusI * Math.Sin(angleInRadians));

                // Create the new ColouredLinePoint and add it to the output
                output.Points.Add(new ColouredLinePointList.ColouredLinePoint(x, y, cpoint.Color));
            }

            // Close the circle by connecting the last point to the first point
            if (output.Points.Count > 0)
            {
                // Repeating the first point means the last segment or triangle built from
                // consecutive pairs closes the ring.
                output.Points.Add(new ColouredLinePointList.ColouredLinePoint(
                    output.Points[0].Position.X, output.Points[0].Position.Y, output.Points[0].Color
                ));
            }
            // The ring is built in pixels and then passed through MoveToFractional with the full
            // screen size. DrawViz2 consumes these points in the 0–1 space of its orthographic
            // effect.
            output.MoveToFractional(SelbevexCoreGame.GameShortCut.rightEdge, SelbevexCoreGame.GameShortCut.bottomEdge);
            return output;
        }

        /// <summary>
        /// Pulls the audio played in the given window, updates the line lists, then renders the
        /// feedback frame. The screen's vizDisplay field chooses between spectrum and waveform.
        /// </summary>
        public void CalcVizData(SelbevexCoreGame game, TimeSpan timeToProcess, DateTime DateTimeNow, int width, int height)
        {
            // First throws if no channel is flagged as master.
            var masterSongSongs = game.MasterSong.Channels.First(x => x.IsMaster);
            // Master left peak, tripled and capped at 1, drives both the colour and the lp passed
            // on. Example: peak 0.2 → 0.6 → colour (0, 0.4, 0.6), shifting from green toward blue
            // as it gets louder.
            var ll = masterSongSongs.LeftPeak * 3;
            if (ll > 1) ll = 1;

            var chanCol = new Color(0, 1f - ll, ll);
            var startedPlayingTime = game.AudioCore.PlaybackStartedTimeNoOffset;
            var bufferFloatsToConcern = game.AudioCore.BufferQueue.GetBufferFloats(startedPlayingTime, timeToProcess);

            // Samples are fed into the spectrum provider on every call, even when the waveform
            // mode won't use its line.
            spectrumProvider.Add(bufferFloatsToConcern);


            if (vizDisplay != VizDisplayMode.WaveFormMirror)
            {
                var l = spectrumProvider.GetLine(chanCol);
                // A null line leaves the previous spectrum in place rather than blanking the
                // display.
                if (l != null)
                {
                    playbackLines = l;
                }

            }
            else
            {
                playbackLines = game.AudioCore.BufferQueue.GetWaveForm(startedPlayingTime, timeToProcess, chanCol);
            }


            PreDrawVis(game, playbackLines, ll, vizDisplay, DateTimeNow, width, height);
        }

        /// <summary>
        /// Variant for callers that already hold the samples: it refreshes both the white spectrum
        /// line and the waveform line, but draws nothing.
        /// </summary>
        public void CalcVizData2(float[] bufferFloats, int width, int height)
        {


            spectrumProvider.Add(bufferFloats);


            var l = spectrumProvider.GetLine(Color.White);
            if (l != null)
            {
                playbackLines = l;
            }

            wfplaybackLines = GetWaveForm(bufferFloats);
        }

        /// <summary>
        /// Downsamples the samples to roughly 90 points, with X as the fraction of the buffer and Y
        /// at 0.75 plus the absolute sample value. Example: 1024 samples gives ps 11, plus 11 % 4
        /// makes 14, which yields points at 0, 14, … 1008, so 73 points.
        /// </summary>
        public ColouredLinePointList GetWaveForm(float[] data)
        {
            var lengthPr = data.Length;

            ColouredLinePointList result = new ColouredLinePointList() { Points = new List<ColouredLinePointList.ColouredLinePoint>() };

            var ps = (data.Length / 90);

            ps = ps + (ps % 4);
            // Fewer than 90 samples makes the step 0, so it is raised to 1 to keep the loop
            // moving.
            if (ps < 1)
            {
                ps = 1;
            }
            if (databit == null || databit.Length != ps)
            {
                databit = new float[ps];
            }

            for (int i = 0; i < data.Length; i += ps)
            {
                // A sample is used only when a full step still fits after it, so the tail of the
                // buffer is dropped.
                if (i + ps < data.Length)
                {
                    var fl = (float)Math.Abs(data[i]);

                    result.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2((float)(i) / lengthPr, 0.75f + fl), Color.White));
                }
            }


            return result;
        }

        /// <summary>
        /// Composites the visualiser into the current render target. It draws a feedback frame, a
        /// progress bar with the elapsed time, the spectrum and waveform as filled rings, and a
        /// title card with the author, the song name and the logo.
        /// </summary>
        public void DrawViz2(VizDisplayMode vizDisplay, DateTime DateTimeNow, int rightEdge, int bottomEdge, float lp)
        {
            var tt = SelbevexCoreGame.GameShortCut.Assets.uberlargeText;
            var sf = SelbevexCoreGame.GameShortCut.Assets.esfont;
            var chanCol = new Color(lp, 1f - lp, 0);
            Solids.SpriteBatchManager.StartBatch(BlendState.NonPremultiplied, null);
            // This reads the target opposite to the one the last PreDrawVis wrote, at 70% opacity.
            Solids.SpriteBatchManager.SpriteBatch.Draw(vizRTToggle ? previousViz2 : previousViz1, Vector2.Zero, null, Color.White * 0.7f, 0f, Vector2.Zero, 1f, SpriteEffects.None, 1f);
            // Elapsed time wraps by song length so the bar restarts each loop. Example: a 2:00
            // song at 2:30 gives 30 000 ms, a quarter of the width.
            var t1 = (DateTimeNow - timeStated).TotalMilliseconds % SongLengthTimeSpan.TotalMilliseconds;
            var yyy = DateTimeNow - timeStated;

            Solids.SpriteBatchManager.SpriteBatch.Draw(SelbevexCoreGame.GameShortCut.pixel, new Rectangle(0, bottomEdge - 20, (int)(rightEdge * (t1 / (float)SongLengthTimeSpan.TotalMilliseconds)), 20), Color.Black * 0.8f);
            // The text shows unwrapped elapsed time, so it can exceed the song length while the
            // bar has already wrapped.
            var timing = yyy.ToString(@"mm\:ss") + " / " + SongLengthTimeSpan.ToString(@"mm\:ss");
            var ms = sf.MeasureString(timing);

            // The label is right-aligned 5 px before the bar's end, so early in a loop it sits
            // partly off the left edge.
            Solids.SpriteBatchManager.SpriteBatch.DrawString(sf, timing,
                new Vector2((int)((rightEdge * (t1 / (float)SongLengthTimeSpan.TotalMilliseconds)) - ms.X - 5), bottomEdge - 23), Color.White * 0.5f);


            var time = DateTimeNow - timeStated;

            double minsElapsed = time.TotalMinutes * SelbevexCoreGame.GameShortCut.MasterSong.BPM;
            double slicesPlayed = minsElapsed / 64.0;

            // Spectrum rings get a larger peak range (3) than the waveform ring (0.7), so the
            // spectrum reaches further out.
            var circPlaybackLines = ToCircular(playbackLines, slicesPlayed, 3);
            var circPlaybackLinesWaveForms = ToCircular(wfplaybackLines, slicesPlayed, 0.7f);


            Solids.SpriteBatchManager.EndBatch();

            List<VertexPositionColor> list = new List<VertexPositionColor>();
            // Each consecutive pair of points makes a triangle with the centre, forming a filled
            // fan; the closing point added by ToCircular completes it.
            for (int i = 0; i < circPlaybackLines.Points.Count - 1; i++)
            {
                var l1 = circPlaybackLines.Points[i];
                var l2 = circPlaybackLines.Points[i + 1];


                // A black centre vertex makes the spectrum's colours fade in from the middle.
                list.Add(new VertexPositionColor(new Vector3((0.5f), (0.5f), 0), Color.Black));
                list.Add(new VertexPositionColor(new Vector3((l1.Position.X), (l1.Position.Y), 0), l1.Color));
                list.Add(new VertexPositionColor(new Vector3((l2.Position.X), (l2.Position.Y), 0), l2.Color));
            }

            // The effect is built once and reused. Its matrix maps 0–1 on both axes to the full
            // target, with y = 0 at the top, matching the fractional points.
            if (basicEffect == null)
            {
                basicEffect = new BasicEffect(Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice);
                basicEffect.World = Matrix.CreateOrthographicOffCenter(0, 1, 1, 0, 0, 1);
                basicEffect.LightingEnabled = false;
                basicEffect.VertexColorEnabled = true;
            }

            foreach (EffectPass pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Triangle count is the vertex count divided by three, one per pair of points.
                Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.TriangleList, list.ToArray(), 0, list.Count() / 3);
            }

            list = new List<VertexPositionColor>();
            for (int i = 0; i < circPlaybackLinesWaveForms.Points.Count - 1; i++)
            {
                var l1 = circPlaybackLinesWaveForms.Points[i];
                var l2 = circPlaybackLinesWaveForms.Points[i + 1];


                // The waveform fan is all white, drawn after the spectrum so it lies over it.
                list.Add(new VertexPositionColor(new Vector3((0.5f), (0.5f), 0), Color.White));
                list.Add(new VertexPositionColor(new Vector3((l1.Position.X), (l1.Position.Y), 0), Color.White));
                list.Add(new VertexPositionColor(new Vector3((l2.Position.X), (l2.Position.Y), 0), Color.White));
            }
            foreach (EffectPass pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.TriangleList, list.ToArray(), 0, list.Count() / 3);
            }

            Solids.SpriteBatchManager.StartBatch(BlendState.AlphaBlend, SamplerState.PointWrap);

            int mostL = 100;
            // The box is sized to the wider of the author and song-name strings, plus 50 px of
            // padding.
            var meaU = tt.MeasureString(SelbevexCoreGame.GameShortCut.MasterSong.Author);
            mostL = (int)meaU.X;

            meaU = tt.MeasureString(SelbevexCoreGame.GameShortCut.MasterSong.Name);
            if (meaU.X > mostL)
            {
                mostL = (int)meaU.X;
            }


            Solids.SpriteBatchManager.SpriteBatch.Draw(SelbevexCoreGame.GameShortCut.pixel, new Rectangle(0, bottomEdge - 170, mostL + 50, 140), Color.Black * 0.8F);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(tt, SelbevexCoreGame.GameShortCut.MasterSong.Author, new Vector2(20, bottomEdge - 160), Color.Purple);

            Solids.SpriteBatchManager.SpriteBatch.DrawString(tt, SelbevexCoreGame.GameShortCut.MasterSong.Name, new Vector2(20, bottomEdge - 90), Color.White);
            Solids.SpriteBatchManager.SpriteBatch.Draw(tinyLogo, new Vector2(rightEdge - 276, bottomEdge - 110), Color.White);

            Solids.SpriteBatchManager.EndBatch();
        }

        /// <summary>
        /// Opens a name dialog. Confirming gives the song a fresh UID and the typed name,
        /// cloud-saves it to path and clears the unsaved flag; cancelling only writes a debug line.
        /// </summary>
        public void CloudSaveAs(SelbevexCoreGame game, string path)
        {
            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams()
            {
                Title = "Chose song name",
                Body = "Enter a name for your song",
                StringOkayAction = name =>
                {
                    // A new Guid makes the save a new song identity instead of overwriting the one
                    // the current UID refers to.
                    game.MasterSong.UID = Guid.NewGuid();
                    game.MasterSong.Name = name;

                    MenuActions.CloudSave(game, path);
                    game.UnsavedChanges = false;
                },
                CancelAction = () =>
                {
                    Debug.WriteLine("Cancelled");
                },
                StringPlaceHolder = "Type song name...",
                StringStarter = game.MasterSong.Name
            }));
        }


        /// <summary>
        /// Min and max normalise the selection, so dragging in either direction gives the same left
        /// and right edges and a width of zero or more.
        /// </summary>
        private float proLanesSelectionLeft => (float)Math.Min(proLanesSelectionStartSegment, proLanesSelectionEndSegment);
        private float proLanesSelectionRight => (float)Math.Max(proLanesSelectionStartSegment, proLanesSelectionEndSegment);
        private float proLanesSelectionWidth => proLanesSelectionRight - proLanesSelectionLeft;

        /// <summary>
        /// CursX counts whole slices of four segments, with sub-position and free offset added.
        /// Example: CursX 3, sub 1, unlocked 0.5 gives 13.5.
        /// </summary>
        public float CursorSegment => (CursX * 4) + cursXSubPos + cursXUnlockedPosition;

        /// <summary>
        /// Gets automation points of the lane at the cursor row whose Segment lies inside the
        /// selection, edges included, sorted by Segment. It returns a new empty list when there is
        /// no valid selection or the row has no lane.
        /// </summary>
        private List<SongData.Channel.AutomationLane.AutomationPoint> proLanesSelectedPoints
        {
            get
            {
                if (proLanesSelectionValid)
                {
                    var smh = SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY];
                    if (smh.Lane != null)
                    {
                        var c1 = smh.Lane;
                        var result = c1.AutomationPoints
                            .Where(p => p.Segment >= proLanesSelectionLeft && p.Segment <= proLanesSelectionRight)
                            .OrderBy(x => x.Segment).ToList();
                        return result;
                    }

                }
                return new List<SongData.Channel.AutomationLane.AutomationPoint>();

            }
        }


        /// <summary>
        /// Returns null when the cursor row is past the last lane holder.
        /// </summary>
        SongData.Channel.AutomationLane currentLane =>
            CursY >= SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders.Count() ? null :
            SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].Lane;

        /// <summary>
        /// Null when there are no lane holders or the cursor row is past the end.
        /// </summary>
        SongData.Channel currentChannel =>
            SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders != null ?
                CursY >= SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders.Count() ? null :
                SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].Channel
            : null;

        /// <summary>
        /// Same as currentChannel, except trigger-FX lanes give their LaneChannel instead of
        /// Channel.
        /// </summary>
        SongData.Channel currentChannelForceChannel =>
            SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders != null ?
                    CursY >= SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders.Count() ? null :
                    (SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].IsTriggerFxLane) ?
                    SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].LaneChannel :
                    SelbevexCoreGame.GameShortCut.MasterSong.LaneHolders[CursY].Channel
            : null;

        /// <summary>
        /// Draws the pro-lane selection box, and in ProLanes mode the cursor line with its value
        /// marker. The header size and channel height are stored first for other code that maps
        /// positions.
        /// </summary>
        public void DrawProLanes(SelbevexCoreGame game, float chanHeight, float canHeaderActualSize, int xScrollOffset, int yScrollOffset, float actualSliceWidth)
        {
            this.channelHeaderActualSize = canHeaderActualSize;
            this.actualChannelHeight = chanHeight;

            // Draw selection box

            if (proLanesSelectionValid)
            {
                if (game.MasterSong.LaneHolders != null)
                    if (game.MasterSong.LaneHolders[(int)proLanesSelectionChannelNumber].Lane != null)
                    {
                        // X converts segments to pixels: scroll is in slices, so it is multiplied
                        // by 4, and each segment is a quarter slice. Example: left 10, scroll 2,
                        // slice width 40 gives (10 − 8) × 10 = 20 px past the header.
                        var rec = new Rectangle(
                             (int)((proLanesSelectionLeft - xScrollOffset * 4) * actualSliceWidth / 4) + (int)canHeaderActualSize,
                             (int)((proLanesSelectionChannelNumber - yScrollOffset) * (chanHeight + channelGap) + headerSize),
                             (int)(proLanesSelectionWidth * actualSliceWidth / 4),
                             (int)chanHeight);

                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rec, Color.CornflowerBlue * 0.5f);
                    }
            }


            if (Mode == SequencerMode.ProLanes)
            {
                if (currentLane != null)
                {
                    // Cursor position in segments relative to the scrolled view, converted to
                    // pixels by the same rule as the selection box.
                    float cursorSegment = ((CursX - XScrollOffset) * 4) + cursXSubPos + cursXUnlockedPosition;

                    var cursorRec = new Rectangle(
                        (int)(cursorSegment * actualSliceWidth / 4) + (int)canHeaderActualSize,
                        (int)((CursY - yScrollOffset) * (chanHeight + channelGap) + headerSize),
                        2,
                        (int)chanHeight);

                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cursorRec, Color.White);

                    // Value marker
                    var cursorCenter = cursorRec.ToVector2() + new Vector2(0, (1 - ySubPos) * chanHeight);
                    var cursorRecS = new Rectangle(
                        (int)cursorCenter.X - 10,
                        (int)cursorCenter.Y,
                        21,
                        2);

                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cursorRecS, Color.White);
                }
            }
        }
    }
}
