/*
 * Draws the sequencer's left-hand header column and the bottom status bar. DrawChannelHeaders
 * walks the song's lane holders in order and passes a running row index to one of three per-row
 * drawers: channel header, trigger-FX header or automation-lane header. Each drawer uses the
 * shared scroll, zoom, hover and drag fields to place and tint its row. The channel drawer also
 * updates each channel's decaying peak values while drawing, so meter state changes once per
 * frame. DrawStatusBar composes one line of text from the song, the cursor or selection and the
 * playback clock, and draws a progress bar behind it.
 */
namespace selbevex.Screens
{
    using AudioEngine.Effects;
    using AudioEngine.Effects.Effectors;
    using selbevex.Helpers;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using MoreLinq;
    using static selbevex.NGPackStorage;
    using static selbevex.SongData;
    using System;
    using System.IO.Compression;
    using System.Linq;
    using static selbevex.Helpers.DrawingHelper;

    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Draws the header for one automation lane row. It uses the same row placement as a
        /// channel header, but is indented 30 pixels and filled with the lane's own color. Its two
        /// lines of text are the effector name and the name of the automated parameter.
        /// </summary>
        private void DrawAutomationHeader(SelbevexCoreGame game, float actualChannelHeight, float channelHeaderActualSize, float channelGap, Channel songChannel, Channel.AutomationLane songChannelAutomationLane, int channelCount)
        {
            // Horizontal indent that sets automation rows apart from channel rows; the header is
            // narrowed by the same amount so its right edge still lines up.
            const int xOffset = 30;
            // The fills below are colors scaled by float factors, so the batch is switched to
            // straight-alpha blending before drawing.
            Solids.SpriteBatchManager.BlendState = BlendState.NonPremultiplied;
            // Brightness factor for the row: 0.3 normally, 0.9 for the active header row.
            float colorHand = 0.3f;
            if (activeHeaderChan == channelCount)
            {
                colorHand = 0.9f;
            }
            // Rows scrolled out of view draw nothing. With YScrollOffset 4 and 6 visible channels,
            // only rows 4 to 9 pass this check.
            if (channelCount >= YScrollOffset && channelCount < YScrollOffset + NumberOfVisibleChannels)
            {
                // The format falls back to the type named exactly "Master". First throws if no
                // such type exists.
                var songChannelFormat = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                if (songChannel.ChannelFormat != null)
                {
                    // A named format is matched case-insensitively. If nothing matches,
                    // songChannelFormat becomes null and the whole row is skipped.
                    songChannelFormat = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                }
                if (songChannelFormat != null)
                {
                    // Rows are stacked below headerSize, each taking its height plus the gap. For
                    // example, the second row below the scroll top starts at headerSize + 2 *
                    // (height + gap).
                    var y = headerSize + (actualChannelHeight * (channelCount - YScrollOffset)) + (channelGap * (channelCount - YScrollOffset));
                    var x = channelHeaderActualSize;
                    // Width of the strip kept free on the right of the header, which scales
                    // linearly with header width: 18 * width / 159. A 159-pixel header leaves 18
                    // pixels, and a 318-pixel header leaves 36.
                    float rectangleOffset = (18f / (159f / channelHeaderActualSize));
                    Rectangle chanHeader = new Rectangle(xOffset, (int)y, (int)x - xOffset, (int)actualChannelHeight);

                    if (songChannel == dragChannel)
                    {
                        // While this row's channel is being dragged, it follows the mouse
                        // vertically, offset by where it was grabbed.
                        chanHeader = new Rectangle(xOffset, (int)(y + (mousePos.Y - dragChannelOffset)), (int)x - xOffset, (int)actualChannelHeight);
                    }
                    // The visible fill stops short of the right-hand strip, which is left for the
                    // preview, fader and meters.
                    Rectangle actualHeader = new Rectangle(chanHeader.X, chanHeader.Y, (int)(chanHeader.Width - rectangleOffset), chanHeader.Height);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, actualHeader, Color.Black);
                    // Drawing black first makes the scaled, translucent fill sit on an opaque
                    // base, whatever lies behind it.
                    if (!mouseOverHeaders || activeHeaderChan != channelCount)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, actualHeader, songChannelAutomationLane.Color * 0.75f * colorHand);
                    }
                    else
                    {
                        // The hovered active row is dimmed to half: 0.75 * 0.9 * 0.5 = 0.3375,
                        // against 0.675 when it is not hovered.
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, actualHeader, songChannelAutomationLane.Color * 0.75f * colorHand * 0.5f);
                    }

                    var effector = songChannelAutomationLane.Effector;
                    // The parameter name is found by indexing the effector's parameter list with
                    // the lane's EffectorParam.
                    var param = EffectorManager.GetEffector(songChannelAutomationLane.Effector).GetParams()[songChannelAutomationLane.EffectorParam].Name;

                    // Text scale follows limitedVerticalZoom, so labels grow and shrink with the
                    // rows. The first line sits at 5% of row height and the second at 30%.
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, effector, new Vector2(chanHeader.X + 5, chanHeader.Y + (chanHeader.Height * 0.05f)), songChannelFormat.Color, 0f, Vector2.Zero, new Vector2(0.75f * limitedVerticalZoom, 0.75f * limitedVerticalZoom), SpriteEffects.None, 1f);
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, param, new Vector2(chanHeader.X + 5, chanHeader.Y + (chanHeader.Height * 0.3f)), songChannelFormat.Color, 0f, Vector2.Zero, new Vector2(0.65f * limitedVerticalZoom, 0.65f * limitedVerticalZoom), SpriteEffects.None, 1f);
                }
            }
        }

        /// <summary>
        /// Draws one channel row: background, name or controls, mixer level strip, separator lines
        /// and, during playback, stereo peak meters. Placement, format lookup and tinting work as
        /// in the automation header, but the row spans the full header width from x = 0 and takes
        /// the channel format's color.
        /// </summary>
        private void DrawChannelHeader(SelbevexCoreGame game, float actualChannelHeight, float channelHeaderActualSize, float channelGap, Channel songChannel, int channelCount)
        {
            Solids.SpriteBatchManager.BlendState = BlendState.NonPremultiplied;
            float colorHand = 0.3f;
            if (activeHeaderChan == channelCount)
            {
                colorHand = 0.9f;
            }
            if (channelCount >= YScrollOffset && channelCount < YScrollOffset + NumberOfVisibleChannels)
            {
                var songChannelFormat = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                if (songChannel.ChannelFormat != null)
                {
                    songChannelFormat = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                }
                if (songChannelFormat != null)
                {
                    var y = headerSize + (actualChannelHeight * (channelCount - YScrollOffset)) + (channelGap * (channelCount - YScrollOffset));
                    var x = channelHeaderActualSize;
                    float rectangleOffset = (18f / (159f /  channelHeaderActualSize));
                    // The header starts at the left edge with no indent; the preview strip is
                    // carved out of its right side below.
                    Rectangle chanHeader = new Rectangle(0, (int)y, (int)x, (int)actualChannelHeight);

                    if (songChannel == dragChannel)
                    {
                        // The dragged row keeps its layout slot, shifted by the mouse movement
                        // since the grab.
                        chanHeader = new Rectangle(0, (int)(y + (mousePos.Y - dragChannelOffset)), (int)x, (int)actualChannelHeight);
                    }
                    Rectangle actualHeader = new Rectangle(chanHeader.X, chanHeader.Y, (int)(chanHeader.Width - rectangleOffset), chanHeader.Height);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, actualHeader, Color.Black);
                    if (!mouseOverHeaders || activeHeaderChan != channelCount)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, actualHeader, songChannelFormat.Color * 0.75f * colorHand);
                    }
                    else
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, actualHeader, songChannelFormat.Color * 0.75f * colorHand * 0.5f);
                    }

                    // The gamepad hint to edit is shown only on the active row, and only when the
                    // mouse is not in use and the screen is active.
                    if (activeHeaderChan == channelCount && !MouseMode && IsActive)
                    {
                        DrawingHelper.DrawButtonAndText(MouseMode, game, "Edit", false, Xbox360Game4.XboxButtons.ButtonTypes.RightShoulder, "", new Vector2(5f, chanHeader.Bottom - 35), 32, assets.esfont, false, Color.Green * 0.5f, songChannelFormat.Color, 0, actualHeader);
                    }

                    var chanFormat = songChannelFormat.PrettyNameName;

                    // The row shows either its number and name or its controls. Text appears
                    // unless this is the active row in an interactive state (mixer mode, hovering
                    // the headers or pro automation) with no drag under way. The row being dragged
                    // never shows text. The conditions at the mute/solo blocks below are the exact
                    // negation of this one.
                    if ((!InMixerMode && !mouseOverHeaders && !game.MasterSong.UsingProAutomation || (activeHeaderChan != channelCount || dragChannel != null)) && songChannel != dragChannel)
                    {
                        if (chanFormat != "Master")
                        {
                            // Shown as a 1-based number, so position 0 displays as "1".
                            var text = (songChannel.Position + 1).ToString();
                            var name = songChannel.Name;
                            // Long names are cut to 17 characters plus "...", giving 20 in total;
                            // a 25-character name shows its first 17.
                            if (name.Length > 20)
                            {
                                name = name.Substring(0, 17) + "...";
                            }

                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, text, new Vector2(chanHeader.X + 5, chanHeader.Y + (chanHeader.Height * 0.05f)), songChannelFormat.Color, 0f, Vector2.Zero, new Vector2(0.75f * limitedVerticalZoom, 0.75f * limitedVerticalZoom), SpriteEffects.None, 1f);
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, name, new Vector2(chanHeader.X + 5, chanHeader.Y + (chanHeader.Height * 0.3f)), songChannelFormat.Color, 0f, Vector2.Zero, new Vector2(0.65f * limitedVerticalZoom, 0.65f * limitedVerticalZoom), SpriteEffects.None, 1f);

                        }
                        else
                        {
                            // A channel of the Master format shows only its fixed label, with no
                            // number or name.
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, "Master", new Vector2(chanHeader.X + 5, chanHeader.Y + (chanHeader.Height * 0.05f)), songChannelFormat.Color, 0f, Vector2.Zero, new Vector2(0.75f * limitedVerticalZoom, 0.75f * limitedVerticalZoom), SpriteEffects.None, 1f);
                        }
                    }
                    
                    // The right-hand strip, rectangleOffset wide, holding the level line and the
                    // meters.
                    Rectangle preview = new Rectangle((int)(chanHeader.X + (chanHeader.Width - rectangleOffset)), chanHeader.Y, (int)rectangleOffset, chanHeader.Height);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, preview, Color.Black);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, preview, songChannelFormat.Color * 0.15f);

                    if (InMixerMode)
                    {
                        // In mixer mode the strip fills from the bottom in proportion to Mixer.
                        // With a height of 80 and Mixer at 0.5, the fill starts 40 pixels down and
                        // is 40 tall.
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(preview.X, preview.Y + (int)(preview.Height - (preview.Height * songChannel.Mixer)), preview.Width, (int)(preview.Height * songChannel.Mixer)), Color.Green * 0.5f * colorHand);
                    }
                    // A 1-pixel line marks the mixer level in every mode, at the same height as
                    // the top of the mixer fill.
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(preview.X, preview.Y + (int)(preview.Height - (preview.Height * songChannel.Mixer)), preview.Width, 1), (Color.White * colorHand));

                    // The separator lines run from x = 0 to the screen's right edge at the row's
                    // unshifted y, so they stay in place while the row is dragged.
                    ExtendSpriteBatch.DrawLine(Solids.SpriteBatchManager.SpriteBatch, new Vector2(0, y), new Vector2(game.rightEdge, y), (Color.White * 0.25f));
                    ExtendSpriteBatch.DrawLine(Solids.SpriteBatchManager.SpriteBatch, new Vector2(0, y + actualChannelHeight), new Vector2(game.rightEdge, y + actualChannelHeight), (Color.White * 0.15f));

                    // Mute and solo labels are at full strength when on and at 0.2 when off.
                    float muteCol = songChannel.IsMuted ? 1f : 0.2f;

                    float soloCol = songChannel.IsSolo ? 1f : 0.2f;


                    // Button rectangles come from the active header index and this row's position.
                    // They are computed for every row, but used only in the branches where
                    // controls are drawn.
                    var headerRects = GetChannelHeaderRectangles(activeHeaderChan, chanHeader.ToVector2());
                    // Label inset inside each button, scaled with zoom.
                    Vector2 Offset = new Vector2(3 * limitedVerticalZoom, 1.25f * limitedVerticalZoom);
                    // The controls branch: the active, interactive row or the dragged row. The
                    // button backgrounds themselves need the mouse to be over the headers.
                    if (!(!InMixerMode && !mouseOverHeaders && !game.MasterSong.UsingProAutomation || (activeHeaderChan != channelCount || dragChannel != null)) || songChannel == dragChannel)
                    {
                        if (mouseOverHeaders)
                        {
                            // Master rows get no mute, solo or grab buttons.
                            if (!songChannel.IsMaster)
                            {
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.MuteRectangle, Color.Black);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.MuteRectangle, hoveringMute ? Color.Green * 0.7f : Color.White * 0.5f);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.SoloRectangle, Color.Black);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.SoloRectangle, hoveringSolo ? Color.Green * 0.7f : Color.White * 0.5f);

                                // The grab bar is hidden while any channel is being dragged.
                                if (dragChannel == null)
                                {
                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.GrabBar, hoveringGrab ? Color.White : Color.White * 0.5f);
                                }
                            }
                            if (hoveringVolume)
                            {
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.VolumeRectangle, Color.Green * 0.5f);
                            }
                            // The blue and red boxes are filter buttons only without pro
                            // automation; with it, the same boxes carry effector and parameter
                            // labels below.
                            if (!game.MasterSong.UsingProAutomation)
                            {
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.BlueRectangle, Color.Black);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.BlueRectangle, hoveringBlue ? Color.Green * 0.7f : Color.White * 0.5f);

                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.RedRectangle, Color.Black);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.RedRectangle, hoveringRed ? Color.Green * 0.7f : Color.White * 0.5f);
                            }
                        }
                    }

                    if (!(!InMixerMode && !mouseOverHeaders && !game.MasterSong.UsingProAutomation || (activeHeaderChan != channelCount || dragChannel != null)) || songChannel == dragChannel)
                    {
                        // Mute and solo labels are drawn even when the button backgrounds are not,
                        // such as when a channel is dragged without hovering.
                        ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.esfont, "mute", headerRects.MuteRectangle.ToVector2() + Offset, (Color.Red * muteCol), Color.Black * 0.25f * muteCol, 0f, Vector2.Zero, new Vector2(0.6f * limitedVerticalZoom, 0.6f * limitedVerticalZoom), SpriteEffects.None, 1);
                        ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.esfont, "solo", headerRects.SoloRectangle.ToVector2() + Offset, (Color.Green * soloCol), Color.Black * 0.25f * soloCol, 0f, Vector2.Zero, new Vector2(0.6f * limitedVerticalZoom, 0.6f * limitedVerticalZoom), SpriteEffects.None, 1);
                        if (mouseOverHeaders)
                        {
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.CloseRectangle, Color.Black);
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, headerRects.CloseRectangle, hoveringClose ? Color.White : (Color.White * 0.5f));
                            // The close box is labelled "..." in black over its white fill.
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, "...", new Vector2(headerRects.CloseRectangle.X, headerRects.CloseRectangle.Y) + Offset, Color.Black, 0f, Vector2.Zero, limitedVerticalZoom * 0.7f, SpriteEffects.None, 1f);
                        }
                        if (game.MasterSong.UsingProAutomation)
                        {
                            // With pro automation, the boxes label the channel's active effector,
                            // found by name among its effectors. If none matches, both labels are
                            // left out.
                            var shim = songChannel.Effectors.FirstOrDefault(x => x.EffectorName == songChannel.ActiveEffector);
                            if (shim != null)
                            {
                                ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.esfont, songChannel.ActiveEffector, headerRects.BlueRectangle.ToVector2() + Offset, Color.Red, Color.Black * 0.25f, 0f, Vector2.Zero, new Vector2(0.6f * limitedVerticalZoom, 0.6f * limitedVerticalZoom), SpriteEffects.None, 1);
                                string param;
                                // ActiveLane indexes the active effector's parameter list to pick
                                // the parameter name.
                                param = shim.Effector.GetParams()[songChannel.ActiveLane].Name;
                                ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.esfont, param, headerRects.RedRectangle.ToVector2() + Offset, Color.Red, Color.Black * 0.25f, 0f, Vector2.Zero, new Vector2(0.6f * limitedVerticalZoom, 0.6f * limitedVerticalZoom), SpriteEffects.None, 1);
                            }
                        }
                        else
                        {
                            // Without pro automation, the red and blue boxes show the channel's
                            // two filter values as text.
                            ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.esfont, songChannel.RedFilter.ToString(), headerRects.RedRectangle.ToVector2() + Offset, Color.Red, Color.Black * 0.25f, 0f, Vector2.Zero, new Vector2(0.6f * limitedVerticalZoom, 0.6f * limitedVerticalZoom), SpriteEffects.None, 1);
                            ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.esfont, songChannel.BlueFilter.ToString(), headerRects.BlueRectangle.ToVector2() + Offset, Color.Blue, Color.Black * 0.25f, 0f, Vector2.Zero, new Vector2(0.6f * limitedVerticalZoom, 0.6f * limitedVerticalZoom), SpriteEffects.None, 1);
                        }
                    }
                    // Meters are drawn only in playback mode with an audio core present.
                    if (game.AudioCore != null && Mode == SequencerMode.PlayBack)
                    {
                        // Each frame the held peak decays to 99% of its value, because lerping
                        // from 0 toward the value by 0.99 gives value * 0.99. For example, 0.8
                        // becomes 0.792.
                        songChannel.LeftPeakDecay = MathHelper.Lerp(0f, songChannel.LeftPeakDecay, 0.99f);
                        songChannel.RightPeakDecay = MathHelper.Lerp(0f, songChannel.RightPeakDecay, 0.99f);
                        // A louder peak resets the held value at once, so the hold marker never
                        // sits below the current level.
                        if (songChannel.LeftPeak > songChannel.LeftPeakDecay)
                        {
                            songChannel.LeftPeakDecay = songChannel.LeftPeak;
                        }
                        if (songChannel.RightPeak > songChannel.RightPeakDecay)
                        {
                            songChannel.RightPeakDecay = songChannel.RightPeak;
                        }

                        // Fresh peaks are fetched only after the decay step. The held values are
                        // therefore compared with the peaks from the previous frame, while the
                        // bars below use the new ones.
                        game.AudioCore.GetPeaks(songChannel);
                        // Peaks are treated as fractions of row height. With a height of 80, a
                        // peak of 0.5 gives a 40-pixel bar.
                        int meterOneExampleLevel = (int)(actualChannelHeight * songChannel.LeftPeak);
                        int meterTwoExampleLevel = (int)(actualChannelHeight * songChannel.RightPeak);

                        int meterOneExampleLevelDecay = (int)(actualChannelHeight * songChannel.LeftPeakDecay);
                        int meterTwoExampleLevelDecay = (int)(actualChannelHeight * songChannel.RightPeakDecay);

                        // The left and right meters each take half of the strip and rise from the
                        // row's bottom. Their color goes from green at 0 to red at 1 by setting
                        // red to the peak and green to its complement.
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(chanHeader.X + chanHeader.Width - (int)rectangleOffset, chanHeader.Y + (int)actualChannelHeight - meterOneExampleLevel, (int)(rectangleOffset / 2f), meterOneExampleLevel), new Color(songChannel.LeftPeak, (1f - songChannel.LeftPeak), 0));
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(chanHeader.X + chanHeader.Width - (int)(rectangleOffset / 2f), chanHeader.Y + (int)actualChannelHeight - meterTwoExampleLevel, (int)(rectangleOffset / 2f), meterTwoExampleLevel), new Color(songChannel.RightPeak, (1f - songChannel.RightPeak), 0));

                        // The held peaks are drawn as 2-pixel markers at their decayed height,
                        // above the bars.
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(chanHeader.X + chanHeader.Width - ((int)rectangleOffset), chanHeader.Y + (int)actualChannelHeight - meterOneExampleLevelDecay, (int)(rectangleOffset / 2f), 2), new Color(songChannel.LeftPeakDecay, (1f - songChannel.LeftPeakDecay), 0));
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(chanHeader.X + chanHeader.Width - (int)(rectangleOffset / 2f), chanHeader.Y + (int)actualChannelHeight - meterTwoExampleLevelDecay, (int)(rectangleOffset / 2f), 2), new Color(songChannel.RightPeakDecay, (1f - songChannel.RightPeakDecay), 0));
                    }
                }
            }
        }

        /// <summary>
        /// Draws the whole header column. It restarts the batch and blacks out the column, then
        /// draws each lane's row and the add-channel button, and finishes with a divider and
        /// another batch restart.
        /// </summary>
        private void DrawChannelHeaders(SelbevexCoreGame game, float actualChannelHeight, float channelHeaderActualSize, float channelGap)
        {
            Solids.SpriteBatchManager.RestartBatch();
            // The black backdrop covers the column down to the bottom edge, so empty space below
            // the last row is cleared.
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, (int)channelHeaderActualSize, game.bottomEdge), Color.Black);        

            int channelCount = 0;
            int insertingChannel = 0;
            // The lane list is built on demand if it has not been built yet.
            if (game.MasterSong.LaneHolders == null)
            {
                game.MasterSong.UpdateHolders();
            }

            if (game.MasterSong.LaneHolders != null)
            {
                foreach (var lane in game.MasterSong.LaneHolders)
                {
                    // A holder with a Channel is a channel row; any other holder is drawn through
                    // its LaneChannel as a trigger-FX lane or an automation lane.
                    if (lane.Channel != null)
                    {
                        // The dragged channel is skipped here and does not use up a row index, so
                        // the rows after it close the gap.
                        if (dragChannel == null || (lane.Channel != dragChannel))
                        {
                            DrawChannelHeader(game, actualChannelHeight, channelHeaderActualSize, channelGap, lane.Channel, channelCount);
                            channelCount++;
                        }
                    }
                    else                    
                    {
                        if (lane.IsTriggerFxLane)
                        {
                            DrawTriggerFXHeader(game, actualChannelHeight, channelHeaderActualSize, channelGap, lane.LaneChannel, channelCount);
                        }
                        else
                        {
                            DrawAutomationHeader(game, actualChannelHeight, channelHeaderActualSize, channelGap, lane.LaneChannel, lane.Lane, channelCount);
                        }
                        // Every non-channel lane takes a row.
                        channelCount++;
                    }

                }
            }

            // The dragged channel is drawn last so that it appears on top of the other rows, at
            // row index insertingChannel shifted by the mouse.
            if (dragChannel != null)
            {
                channelCount = insertingChannel;
                DrawChannelHeader(game, actualChannelHeight, channelHeaderActualSize, channelGap, dragChannel, channelCount);
            }

            float chY = (headerSize + (actualChannelHeight * channelCount)) - YScrollOffset + (channelGap * (game.MasterSong.LaneHolders.Count - YScrollOffset));
            // The add-channel button is a square with sides as long as a row is tall, centred
            // horizontally in the header column.
            Rectangle ChHeader = new Rectangle((int)((channelHeaderActualSize / 2f) - actualChannelHeight / 2), (int)chY, (int)actualChannelHeight, (int)actualChannelHeight);


            // The button is fully opaque when hovered and at half strength otherwise.
            ExtendSpriteBatch.Draw(Solids.SpriteBatchManager.SpriteBatch, game.Assets.AddChannel, ChHeader, Color.White * (addChanelFloatOver ? 1f : 0.5F));

            // A 2-pixel black divider runs from below the top header to the bottom edge on the
            // column's right border.
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle((int)channelHeaderActualSize - 1, (int)headerSize, 2, game.bottomEdge), Color.Black);

            // The batch is restarted at the end so that later drawing does not inherit this
            // column's batch state.
            RestartBatch(false);
        }

        /// <summary>
        /// Draws a 30-pixel status strip along the bottom edge, using the batch already in
        /// progress. It draws nothing if there is no game or song length.
        /// </summary>
        public void DrawStatusBar(SelbevexCoreGame game)
        {
            if (game == null || game.MasterSong?.SongLengthTimeSpan == null)
            {
            }
            else
            {
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 30), new Color(new Vector3(0.1f, 0.1f, 0.1f)));
                // A 1-pixel purple line marks the top edge of the strip.
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 1), Color.Purple);
                string statusText = $"BPM:{game.MasterSong.BPM}";
                if (Mode != SequencerMode.Beat)
                {
                    // The song length is formatted with "g", and any fractional seconds are
                    // dropped by splitting at the first '.'.
                    statusText += $" - {game.MasterSong.SongLengthTimeSpan.ToString("g").Split('.').First()} Mode: {this.Mode} ";
                }
                if (Mode == SequencerMode.ProLanes)
                {
                    // The cursor row is checked against the lane count, and the lane against null,
                    // before the lane is asked for its nearest point.
                    if (CursY < game.MasterSong.LaneHolders.Count)
                    {
                        if (game.MasterSong.LaneHolders[CursY].Lane != null)
                        {
                            var pt = game.MasterSong.LaneHolders[CursY].Lane.NearestPoint(CursorSegment);
                            if (pt != null)
                            {
                                // Shows the nearest point's segment, upper and lower values and
                                // trick.
                                statusText += $" nearest point: {pt.Segment}, Upper:{pt.Upper}, Lower:{pt.Lower}, trick:{pt.Trick}";
                            }
                        }
                    }
                }

                if (Mode == SequencerMode.LoopEditor)
                {
                    // The selection size is end minus start plus one on each axis, so a selection
                    // from 2 to 5 reports 4.
                    statusText += $" C: {CursX},{CursY} S: {(int)SelectStart.X},{(int)SelectStart.Y}({(int)SelectEnd.X - SelectStart.X + 1f},{(int)SelectEnd.Y - SelectStart.Y + 1f})";
                    string RpString = "";
                    // The right-aligned account text is empty unless the session is authenticated.
                    // A Discord name is appended only when one is set.
                    if (game.ValleVio.Authenticated)
                    {
                        RpString = "Auth: " + game.ValleVio.UserName;
                        if (!string.IsNullOrWhiteSpace(game.UserSettings.DiscordUserName)) { RpString += " Discord: " + game.UserSettings.DiscordUserName; }
                    }
                    if (MouseMode)
                    {

                        // In mouse mode, a purple square marks the left end of the bar, and the
                        // status text is moved 30 pixels right to clear it.
                        var mouseModeRect = new Rectangle(0, game.bottomEdge - 30, 30, 30);
                        var mouseModeColor = Color.Purple;
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, mouseModeRect, mouseModeColor);                        
                    }
                    // The text is measured so that its right edge ends 5 pixels from the screen's
                    // right edge.
                    var mesNow = assets.esfont.MeasureString(RpString);
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, RpString, new Vector2(game.rightEdge - 5 - mesNow.X, game.bottomEdge - 27), Color.White);
                }
                if(IsSmartBouncing)
                {
                    statusText += "[SmartBouncing]";
                }
                if (Mode == SequencerMode.PlayBack)
                {
                    var audioDriverStr = "...init";
                    if (SelbevexCoreGame.GameShortCut.AudioCore != null)
                    {
                        if (SelbevexCoreGame.GameShortCut.AudioCore.AudioDriver != null)
                        {
                            audioDriverStr = SelbevexCoreGame.GameShortCut.AudioCore.AudioDriver.GetName();
                        }
                    }

                    // Elapsed time is wall-clock time since playback started, or zero without an
                    // audio core.
                    var now = game.AudioCore != null ? DateTime.Now - game.AudioCore.PlaybackStartedTime : TimeSpan.Zero;
                    string posStr = $"{(now.ToString("mm\\:ss") + " / " + game.MasterSong.SongLengthTimeSpan.ToString("mm\\:ss"))}";
                    statusText = statusText + " - " + posStr;

                    // Taking the remainder against the song length makes the bar wrap on each
                    // pass. With a 60-second song at 90 seconds elapsed, the remainder is 30
                    // seconds and the bar fills half the width.
                    var pulse = now.TotalMilliseconds % game.MasterSong.SongLengthTimeSpan.TotalMilliseconds;

                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 29, (int)(game.rightEdge * (pulse / (float)game.MasterSong.SongLengthTimeSpan.TotalMilliseconds)), 29), Color.Green * 0.5f);
                }
                var statusColor = Color.White;

                // The status text is drawn last, so it sits on top of the progress bar.
                Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, statusText, new Vector2(5 + (MouseMode ? 30 : 0), game.bottomEdge - 27), statusColor);
            }
        }
    }

}
