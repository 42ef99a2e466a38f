/*
 * Renders a song's visualizer offline into fixed-size frames at a fixed frame rate, stepping a
 * virtual clock rather than the wall clock so every frame lands at an exact time. The audio engine
 * is rebuilt to pre-render the whole song into a PCM byte array, and its playback start times are
 * pinned to the same origin the frame clock uses. Each frame, the sequencer screen's viz data is
 * computed for that moment and drawn into a render target. The frame is then read back as a PNG
 * image while the next slice of PCM matching that frame's duration is copied out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Color = Microsoft.Xna.Framework.Color;

namespace selbevex
{
    public class VizVideoGenerator
    {
        private SelbevexCoreGame game;

        private RenderTarget2D rt;

        readonly Random random = new();

        /// <summary>
        /// These values set the frame count, the size of each frame's audio slice and the size of
        /// every render target created below.
        /// </summary>
        private int frameRate = 60;
        private int width = 1920;
        private int height = 1080;

        public VizVideoGenerator(SelbevexCoreGame game)
        {
            this.game = game;
        }

        public void RenderVideo(string outputFile)
        {
            game.rightEdge = width;
            game.bottomEdge = height;

            game.AudioCore = new selbevex.AudioEngine.AudioCore(game, 0, true);

            rt = new RenderTarget2D(game.GraphicsDevice, width, height);

            byte[] pcmData = game.AudioCore.RenderSongToPCMByteArray();


            // For a 30 second song, (30 + 1) * 60 gives 1860 frames.
            var length = game.MasterSong.SongLengthTimeSpan;
            //skip ahead a second to make sure all frames are used
            int frames = (int)((length.TotalSeconds + 1) * frameRate);

            Debug.WriteLine("Rendering " + frames + " frames");


            double msPerFrame = 1000.0 / frameRate;
            var renderStepTimeSpan = TimeSpan.FromMilliseconds(msPerFrame);


            var currentTime = DateTime.Now;

            // Pinning both playback start times to the frame clock's origin makes each atTime
            // equal to song position plus that instant.
            game.AudioCore.PlaybackStartedTime = currentTime;
            game.AudioCore.PlaybackStartedTimeNoOffset = currentTime;


            var seqGameScreen = Screens.ScreenManager.GetScreenOfType<Screens.SequencerScreen>();
            int currentVizBar = -1;
            var currentVizMode = Screens.SequencerScreen.VizDisplayMode.CircurlarFFT;


            int channels = 2;
            int bytes = 2;
            int sampleRate = 44100;
            // At 16-bit stereo 44100 Hz this is 176400 bytes per second, so one 1/60 s step is
            // about 2940 bytes, or about 735 samples.
            int bytesPerSecond = sampleRate * bytes * channels;


            int byteLength = (int)(bytesPerSecond * renderStepTimeSpan.TotalSeconds);
            int sampleTheoreticalCount = (int)(sampleRate * renderStepTimeSpan.TotalSeconds);

            int pcmSampleOffsetIndex = 0;

            byte[] stepSamples = new byte[byteLength];

            // Both history targets preserve their contents between uses and are cleared to
            // transparent first, so the first frames draw over empty history.
            seqGameScreen.previousViz1 = new RenderTarget2D(game.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 1, RenderTargetUsage.PreserveContents);
            seqGameScreen.previousViz2 = new RenderTarget2D(game.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 1, RenderTargetUsage.PreserveContents);
            game.GraphicsDevice.SetRenderTarget(seqGameScreen.previousViz1);
            game.GraphicsDevice.Clear(Color.Transparent);
            game.GraphicsDevice.SetRenderTarget(seqGameScreen.previousViz2);
            game.GraphicsDevice.Clear(Color.Transparent);

            for (int frame = 0; frame < frames; frame++)
            {
                Debug.Write("writing frame:" + frame);
                game.rightEdge = width;
                game.bottomEdge = height;

                var millisecondsFromZero = msPerFrame * frame;
                var frameTime = TimeSpan.FromMilliseconds(millisecondsFromZero);
                // atTime advances by exactly one step per frame, however long rendering takes.
                var atTime = currentTime + frameTime;

                seqGameScreen.CalcVizData(game, renderStepTimeSpan, atTime, width, height);


                // check the animated viz to see if the viz needs to be updated
                var totalMinutes = frameTime.TotalMinutes * game.MasterSong.BPM;
                // Bars are beats divided by four; at 120 BPM and 2 s, 2/60 * 120 = 4 beats, giving
                // 1 bar.
                var totalBars = totalMinutes / 4.0f;

                if (game.Settings.VizMode == Screens.SequencerScreen.VizDisplayMode.Animated)
                {
                    var floored = (int)Math.Floor(totalBars);
                    if (floored != currentVizBar)
                    {
                        currentVizBar = floored;
                        // A new bar picks one of the first three display modes in turn, so bar 4
                        // gives mode 1. Zoom is drawn from [0, 0.25) and rotation from [-0.065,
                        // 0.065).
                        currentVizMode = (Screens.SequencerScreen.VizDisplayMode)(floored % 3);
                        seqGameScreen.visZoomModifier = (float)random.NextDouble() * 0.25f;
                        seqGameScreen.visRotationModifier = (((float)random.NextDouble() - 0.5f) * 0.13f);
                    }
                }
                else
                {
                    currentVizMode = game.Settings.VizMode;
                    seqGameScreen.visZoomModifier = 0;
                    seqGameScreen.visRotationModifier = 0;
                }

                game.GraphicsDevice.SetRenderTarget(rt);
                game.GraphicsDevice.Clear(Color.Black);



                game.spriteBatch.StartBatch();




                seqGameScreen.DrawViz(game, seqGameScreen.playbackLines, currentVizMode, atTime, width, height);




                game.spriteBatch.EndBatch();

                // The target is detached from the device before its pixels are read back.
                game.GraphicsDevice.SetRenderTarget(null);

                using (MemoryStream msPNG = new MemoryStream())
                {
                    rt.SaveAsPng(msPNG, width, height);
                    msPNG.Position = 0;
                    Bitmap bmp = new Bitmap(msPNG);
                    // The read offset moves forward by byteLength for each frame, so successive
                    // frames take consecutive slices of the song's PCM.
                    Buffer.BlockCopy(pcmData, pcmSampleOffsetIndex, stepSamples, 0, byteLength);
                    pcmSampleOffsetIndex += byteLength;
                }
            }
        }
    }
}
