#region using

using selbevex.AudioEngine.Effects;
using selbevex.AudioEngine.Effects.InPlaceEffects;
using selbevex.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using static selbevex.TextureStorage;

#endregion using

namespace selbevex.Screens
{
    /// <summary>
    /// The sequencer screen of the music creation system
    /// </summary>
    public partial class SequencerScreen : IInputableScreen
    {
        public Rectangle SelectedMacMenuPos;

        private BasicEffect waveFormBasicEffect;
        private Rectangle leftAutomationSliderRect;
        private Rectangle rightAutomationSliderRect;
        private float limitedVerticalZoom;

        public RenderTarget2D previousViz1;
        public RenderTarget2D previousViz2;
        private bool vizRTToggle;

        private VizDisplayMode vizDisplay;
        private BasicEffect basicEffect;

        #region Private Variables

        public ColouredLinePointList wfplaybackLines;
        private DateTime timeStated;
        private TimeSpan SongLengthTimeSpan => SelbevexCoreGame.GameShortCut.MasterSong.SongLengthTimeSpan;
        private float[] databit;
        private float channelHeaderActualSize;
        private float actualChannelHeight;
        private float ySubPos;
        private float cursXUnlockedPosition;

        private float proLanesSelectionStartSegment;
        private float proLanesSelectionEndSegment;
        private float proLanesSelectionChannelNumber;
        public List<SongData.Channel.AutomationLane.AutomationPoint> ProLanesCopyBuffer;
        private float proLanesCopyBufferLength;
        private float dragChannelOffset;
        private int activeHeaderChan;

        #endregion Private Variables

        #region public variables

        private bool visModeInPlayback;
        public SongUtilities.CopyBufferModel CopyBuffer;

        public bool MouseMode;

        private Vector2 mouseScrollModeInitialPoint;
        private Vector2 mouseScrollInitialOffset;
        private Rectangle cursorRectangle;

        private Unit vizBg;
        public Vector2 mousePos;
        #endregion public variables

        #region .: Properties :.

        private readonly Assets assets;

        public Vector2 SelectStart;
        public Vector2 SelectEnd;
        public Vector2 InProgressSelectStart, InProgressSelectEnd, InitialSelectStart, InitialSelectEnd;

        private bool addChanelFloatOver;
        private bool hoveringLeftAutomation;
        private bool hoveringRightAutomation;
        private bool hoveringMute;
        private bool hoveringSolo;
        private bool hoveringRed;
        private bool hoveringGrab;
        private bool hoveringBlue;
        private bool hoveringUp;
        private bool hoveringDown;
        private bool hoveringVolume;
        private bool hoveringClose;
        private bool mouseOverHeaders;
        private Texture2D dots;
        private Texture2D tinyLogo;
        private Texture2D vizOverlay;

        public ColouredLinePointList playbackLines;
        private Sequencer.Spectrum.SpectrumEngine spectrumProvider;

        private bool isPointClicking;
        private bool lockPosition;
        private bool dragAreaMode;
        private bool editAmpWithMouseModeLeft, editAmpWithMouseModeRight;
        public SongData.AutomationDataClass[] AutomationCopyBuffer;
        public AutomationPackedPosition initialAutomationSelectStart;
        public AutomationPackedPosition xAutomationSelectStart;
        public AutomationPackedPosition xAutomationSelectEnd;

        #endregion .: Properties :.

        object block;

        int channelGap => SelbevexCoreGame.GameShortCut.UserSettings.CompactChannels ? 0 : 4;


        private void DrawTriggerFX(SelbevexCoreGame game, float chas, float actualSliceWidth, int scrolledCursX, int scrolledCursY,
            float actualChannelHeight, int xScrollOffsetForDraw, SongData.Channel songChannel, int channelCount, int lineHeight, float channelHeaderActualSize)
        {
            NGPackStorage.ChannelTypeModel thisType = game.NGPackStorage.ChannelTypes.First(x =>
                x.Name == "Master");

            if (songChannel.ChannelFormat != null)
                thisType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x =>
                    x.Name.ToLower() == songChannel.ChannelFormat.ToLower()) ?? thisType;

            var yPos = headerSize + (actualChannelHeight * (channelCount - YScrollOffset)) +
                       (channelGap * (channelCount - YScrollOffset));

            #region .: draw trigger fx :.

            var fxCounter = 0;
            for (int i = xScrollOffsetForDraw; i < xScrollOffsetForDraw + numberOfVisibleColumns + 2; i++)
            {
                if (i < 0)
                {
                    fxCounter++;
                    continue;
                }

                var row = i;
                if (Mode == SequencerMode.PlayBack)
                {
                    row = i % game.MasterSong.SongLength;
                }

                var col = thisType.Color;

                var sliceOffSet = new Vector2(chas + fxCounter * actualSliceWidth - scrollOffset, 10);

                var o = new Rectangle((int)sliceOffSet.X, (int)yPos, (int)actualSliceWidth, (int)actualChannelHeight);
                var u2 = new Rectangle((int)sliceOffSet.X, (int)(yPos + lineHeight), (int)actualSliceWidth, 2);

                var bProps = game.MasterSong.SafeGetBlock(row, songChannel);

                if (bProps != null)
                {
                    var localWidth = (int)(o.Width * 0.25f);

                    for (var slice = 0; slice < 4; slice++)
                    {
                        {
                            var nProps = bProps.SliceModel[slice];

                            if (nProps.TriggerFx.Count > 0)
                            {
                                var triggerFXXPos = o.X + (slice * localWidth);
                                // Adapative rectangle Y pos /height for multiple Fx in the same slice
                                var rectTriggerFXHeight = o.Height / nProps.TriggerFx.Count;
                                var localYPos = 0;
                                int auxCounter = 0;

                                foreach (var fx in nProps.TriggerFx)
                                {
                                    var tRect = new Rectangle(triggerFXXPos, localYPos + o.Y, localWidth,
                                        rectTriggerFXHeight);

                                    var fxc = new Color(25, 229, 36);

                                    if (game.TriggerFXManager.EffectsLib[fx.Id].Category == TriggerFX.TriggerFXCategory.Pitch)
                                    {
                                        fxc = new Color(229, 220, 25);
                                    }

                                    if (game.TriggerFXManager.EffectsLib[fx.Id].Category == TriggerFX.TriggerFXCategory.Slice)
                                    {
                                        fxc = new Color(255, 0, 0);
                                    }

                                    if (game.TriggerFXManager.EffectsLib[fx.Id].Category == TriggerFX.TriggerFXCategory.Time)
                                    {
                                        fxc = new Color(86, 168, 255);
                                    }

                                    if (game.TriggerFXManager.EffectsLib[fx.Id].Category == TriggerFX.TriggerFXCategory.InPlace)
                                    {
                                        fxc = new Color(255, 0, 225);
                                    }

                                    // During playback the fx are drawn dimmed and without the dark backing
                                    var rtxOnTheBeat = false;
                                    if (Mode == SequencerMode.PlayBack && game.UserSettings.ShowTFXDuringPlayback)
                                    {
                                        rtxOnTheBeat = true;
                                        fxc *= 0.75f;
                                    }

                                    if (!rtxOnTheBeat)
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tRect,
                                            Color.Black * 0.75f);

                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tRect, fxc * 0.5f);
                                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(tRect.X + 1,
                                        tRect.Y + 1, tRect.Width - 2, tRect.Height - 2), fxc);

                                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, tRect, fxc * 0.75f);

                                    // Only display the TLA when the Trigger FX is not InPlace
                                    if (game.TriggerFXManager.EffectsLib[fx.Id].Category != TriggerFX.TriggerFXCategory.InPlace)
                                    {
                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont,
                                        game.TriggerFXManager.EffectsLib[fx.Id].TLA, new Vector2(tRect.X + 4, tRect.Y + 5),
                                        fxc,
                                        0.0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1.0f);
                                    }
                                    else
                                    {
                                        // in place fx - show the short code of the in place effect instead
                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont,
                                       InPlaceEffectManager.EffectsLibrary[fx.Param].GetShortCode(), new Vector2(tRect.X + 4, tRect.Y + 5),
                                       fxc,
                                       0.0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1.0f);
                                    }

                                    if (tRect.Height > 35) //Avoid text overlay, keeping TLA row empty (pseudo padding)
                                    {
                                        var shortCodeParam = string.Empty;
                                        if (game.TriggerFXManager.EffectsLib[fx.Id].SupportsParams && !(game.TriggerFXManager.EffectsLib[fx.Id].Category == TriggerFX.TriggerFXCategory.InPlace))
                                        {
                                            shortCodeParam = fx.Param.ToString();
                                            if (!shortCodeParam.StartsWith("-"))
                                            {
                                                shortCodeParam = "+" + shortCodeParam;
                                            }
                                            if (game.TriggerFXManager.EffectsLib[fx.Id].TLA == "TNDN")
                                            {
                                                shortCodeParam = "-" + fx.Param.ToString(); //ducking
                                            }
                                        }
                                        else
                                        {
                                            shortCodeParam = game.TriggerFXManager.EffectsLib[fx.Id].TLALine2;
                                        }

                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont, shortCodeParam,
                                        new Vector2(tRect.X + 4, tRect.Y + 20),
                                        fxc,
                                        0.0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1.0f);
                                    }

                                    // In the cursor slice, dim every fx except the one under the TriggerFXYCursor
                                    if (CursX == row && CursY == channelCount && cursXSubPos == slice)
                                    {
                                        if (TriggerFxYCursor != auxCounter)
                                        {
                                            // Over write with semi black
                                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tRect, Color.Black * 0.75f);
                                        }
                                    }

                                    localYPos += rectTriggerFXHeight;
                                    auxCounter++;
                                }
                            }
                        }
                    }
                }

                fxCounter++;
            }


            var bProps1 = game.MasterSong.SafeGetBlock(CursX, currentChannel);
            // Main cursor
            var rh = (int)actualChannelHeight;
            var ry = 0;
            // check if we are working with fx
            if (bProps1 != null)
                if (cursXSubPos > -1 && cursXSubPos < 4)
                {
                    var mSlice = bProps1.SliceModel[cursXSubPos];
                    if (mSlice.TriggerFx != null && mSlice.TriggerFx.Count > 0)
                    {
                        var trFxHeight = mSlice.TriggerFx.Count;

                        rh = (int)(actualChannelHeight / trFxHeight);
                        ry = rh * TriggerFxYCursor;
                    }
                    // Add TriggerFX, End Adaptative Rectangle
                    if (TriggerFxYCursor == mSlice.TriggerFx.Count && mSlice.TriggerFx.Count > 0)
                    {
                        rh = 8;
                        ry = (int)(actualChannelHeight + channelGap - 8);
                    }
                }

            cursorRectangle = new Rectangle((int)(chas + scrolledCursX * actualSliceWidth +
                               (int)(cursXSubPos * (actualSliceWidth / 4)) + 1),
            (int)(headerSize + scrolledCursY * (actualChannelHeight + channelGap)
                             + ry),
            (int)(actualSliceWidth - 2) / 4,
             rh);

            if (game.MasterSong.LaneHolders != null && CursY < game.MasterSong.LaneHolders.Count && game.MasterSong.LaneHolders[CursY].IsTriggerFxLane)
            {
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cursorRectangle, Color.White * 0.15f);
                ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, cursorRectangle, Color.Cyan * 0.75f);

                //Draw AdaptativePreview (Inner Rectangle to the main Cursor)
                ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(cursorRectangle.X + 1,
                    cursorRectangle.Y + 1, cursorRectangle.Width - 2, cursorRectangle.Height - 2), Color.Cyan * 0.5f); ;
            }

            #endregion .: draw trigger fx :.
        }
    }
}
