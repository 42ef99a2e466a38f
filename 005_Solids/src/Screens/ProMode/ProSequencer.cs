/*
 * Sets up a pro-mode sequencer view. Its constructor replaces
 * SelbevexCoreGame.GameShortCut.ProSong with a new song holding one master channel, then wraps
 * each song channel in a ProMixerChannel, which implements IProChannel. Draw renders into an
 * off-screen target sized to the game's right and bottom edges and draws only the first channel's
 * header box and name. It then copies that target to the screen at the origin. Update and both
 * UpdateInput methods return false without reading input.
 */
using selbevex.Helpers;
using selbevex.ProModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace selbevex.Screens.ProMode
{
    public class ProSequencer : IInputableScreen
    {
        #region Screen

        public bool IsActive { get; set; }

        /// <summary>
        /// Kept between frames and recreated by Draw whenever its size no longer matches
        /// game.rightEdge by game.bottomEdge.
        /// </summary>
        public RenderTarget2D SequencerTarget;

        #endregion


        /// <summary>
        /// Filled by CreateProChannels in song-channel order; Draw uses only the element at index
        /// 0.
        /// </summary>
        public List<IProChannel> ProChannels = new List<IProChannel>();
        public ProSequencerSettings SequencerSettings = new ProSequencerSettings();


        /// <summary>
        /// Defaults: both zooms 1, header width 150 and channel area top 64, which Draw passes as
        /// the first channel's y position.
        /// </summary>
        public class ProSequencerSettings
        {
            public float VerticalZoom { get; set; } = 1;
            public float HorizontalZoom { get; set; } = 1;
            public float ChannelHeaderWidth { get; set; } = 150;

            public float ChannelAreaTop { get; set; } = 64;
        }

        public ProSequencer()
        {
            //You have to start with a master channel
            SelbevexCoreGame.GameShortCut.ProSong = new ProSong()
            {
                Id = Guid.NewGuid(),
                Channels = new List<ProChannel>() {

                   new ProChannel()
                   {
                       // The master channel's MachineId and its one lane's ModuleId use the same
                       // GUID literal that ProMixerChannel.GetChannelTypeId returns.
                       Id = Guid.NewGuid(),
                       Name = "Master",
                       MachineId = Guid.Parse("80b7db80-c43a-43a1-bbfa-a27316479eb8"),
                       AutomationLanes =new List<ProAutomationLane>()
                       {
                           new ProAutomationLane()
                           {
                               Id = Guid.NewGuid(),
                               LaneColor = Color.Green,
                               ModuleId = Guid.Parse("80b7db80-c43a-43a1-bbfa-a27316479eb8")

                           }
                       }
                   }
                }
            };

            // Wrapping happens after the song is assigned, so ProChannels ends up with one entry
            // per channel of the new song.
            CreateProChannels(SelbevexCoreGame.GameShortCut.ProSong);
        }

        public class ProMixerChannel : IProChannel
        {
            ProChannel proChannel;
            public ProMixerChannel(ProChannel proChannel)
            {
                this.proChannel = proChannel;
            }
            /// <summary>
            /// Base height in pixels; ProChannelBaseDraw scales it by VerticalZoom.
            /// </summary>
            public int ChannelHeight = 128;

            public Guid GetChannelInstanceId() => proChannel.Id;
            public ProChannel GetProChannel() => proChannel;
            public Guid GetChannelTypeId() => Guid.Parse("80b7db80-c43a-43a1-bbfa-a27316479eb8");

            public void Draw(GameTime gameTime, SelbevexCoreGame game, int yPosition, ProSequencerSettings psSettings, int depth = 0)
            {
                ProChannelBaseDraw(gameTime, game, yPosition, psSettings, proChannel, depth, ChannelHeight);
            }

            public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends without clearing, so a second call for the same song adds another wrapper for
        /// each channel.
        /// </summary>
        public void CreateProChannels(ProSong proSong)
        {
            foreach (var item in proSong.Channels)
            {
                ProChannels.Add(new ProMixerChannel(item));
            }
        }

        public interface IProChannel
        {
            Guid GetChannelInstanceId();
            Guid GetChannelTypeId();
            void Draw(GameTime gameTime, SelbevexCoreGame game, int yPosition, ProSequencerSettings psSettings, int depth = 0);
            bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState);
            ProChannel GetProChannel();
        }

        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            return false;
        }

        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {

            // A new target is made on the first draw and after any change to the game's edges.
            if(SequencerTarget == null || SequencerTarget.Width != game.rightEdge || SequencerTarget.Height != game.bottomEdge) {
                SequencerTarget = new RenderTarget2D(game.GraphicsDevice, game.rightEdge, game.bottomEdge);
            }
             game.GraphicsDevice.SetRenderTarget(SequencerTarget);

            game.spriteBatch.StartBatch();

            if (ProChannels.Count > 0)
            {
                ProChannels[0].Draw(gameTime, game, (int)SequencerSettings.ChannelAreaTop, SequencerSettings);
            }

            // The batch ends before the target switches back to the screen. A second batch then
            // draws the finished target at (0, 0) with a white tint, which leaves its colours
            // unchanged.
            game.spriteBatch.EndBatch();

            game.GraphicsDevice.SetRenderTarget(null);

            game.spriteBatch.StartBatch();
            game.spriteBatch.SpriteBatch.Draw(SequencerTarget, Vector2.Zero, Color.White);
            game.spriteBatch.EndBatch();


            return false;
        }

        public static void ProChannelBaseDraw(GameTime gameTime, SelbevexCoreGame game, int yPosition, ProSequencerSettings psSettings, ProChannel proChannel, int depth = 0, int channelHeight = 128)
        {
            // Example: depth 2 with a ProSettings.DepthIndent of 20 gives x = 40, and
            // channelHeight 128 with VerticalZoom 1.5 gives a height of 192; the product is
            // truncated to int.
            var depthIndentPixels = depth * ProSettings.DepthIndent;
            var channelHeightF = (int)(channelHeight * psSettings.VerticalZoom);

            // The width comes from the static ProSettings.ChannelHeaderWidth, not from psSettings.
            Rectangle rectangle = new Rectangle(depthIndentPixels, yPosition, (int)ProSettings.ChannelHeaderWidth, channelHeightF);
            ExtendSpriteBatch.DrawBox(game.spriteBatch.SpriteBatch, rectangle, Color.White);

            game.spriteBatch.SpriteBatch.DrawString(game.Assets.TextEntryFont, proChannel.Name, rectangle.ToVector2(), Color.White);
        }

        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            return false;
        }
    }
}
