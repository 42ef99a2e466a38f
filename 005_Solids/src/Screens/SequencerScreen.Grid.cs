/*
 * Draws the sequencer grid for the current frame: bar:slice column labels, per-channel rows,
 * automation overlays, the cursor, the playback line and the header and status overlays.
 * DrawSequencer is the entry point. It works out zoomed row and column sizes, the header column
 * width and the horizontal scroll for this frame, then passes them to the per-row and overlay
 * helpers. In playback the elapsed time replaces the user's scroll, so the grid moves under a
 * fixed playhead. Each helper reads the shared scrollOffset field as a sub-column pixel shift, and
 * DrawSequencer sets that field before any of them are called.
 */
using selbevex;
using selbevex.Helpers;
using selbevex.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen, IScreen
    {
        /// <summary>
        /// Draws in layers, in this order: column labels, channel rows, loop labels, automation
        /// selection, playback automation, cursor, editor overlays, playhead, headers, volume
        /// markers, status bar and Mac menus. Later layers cover earlier ones, so channel headers
        /// stay visible over scrolled content.
        /// </summary>
        private void DrawSequencer(bool drawAuto, SelbevexCoreGame game, GameTime gameTime)
        {
            float hz = HorizontalZoom;

            // With no channel types loaded nothing is drawn, and numberOfVisibleColumns and
            // scrollOffset keep their values from the previous frame.
            if(game.NGPackStorage.ChannelTypes == null || game.NGPackStorage.ChannelTypes.Count == 0)
            {
                return;
            }

            float actualChannelHeight = channelHeight * VerticalZoom;
            int cx = CursX - XScrollOffset;
            int cy = CursY - YScrollOffset;

            float actualSliceWidth = sliceWidth * hz;
            // Vertical zoom is capped at 1.5 only for the header column width, so rows can grow
            // further without the header eating into the grid.
            limitedVerticalZoom = Math.Min(1.5f, VerticalZoom);

            float chas = channelHeaderWidth * limitedVerticalZoom;

            // Whole columns that fit right of the header. For example, a right edge of 1100, a
            // header of 100 and a slice width of 100 give 10 columns.
            numberOfVisibleColumns = (int)Math.Floor((game.rightEdge - chas) / actualSliceWidth);

            int currXPositionOnScreen = 0;

            int xScrollOffsetForDraw = XScrollOffset;

            // During playback the scroll comes from elapsed time, not from XScrollOffset.
            // xScrollOffsetForDraw and scrollOffset are set here, and the playhead's x position
            // goes into currXPositionOnScreen.
            if (Mode == SequencerMode.PlayBack && game.AudioCore != null)
            {
                TimeSpan String = DateTime.Now - game.AudioCore.PlaybackStartedTime;

                // Once the elapsed time passes the song length without looping, the mode change is
                // requested and the song stopped, but this frame still finishes drawing in
                // playback mode.
                if (String > game.MasterSong.SongLengthTimeSpan)
                {
                    if (!game.Settings.LoopSong)
                    {
                        RequestedMode = SequencerMode.LoopEditor;
                        game.StopSong();
                    }
                }

                // Each slice is treated as four beats. With a grid 1000 wide, a slice width of 100
                // and 120 BPM: half = 500, slicesInHalf = 5, beatsInHalfScreen = 20,
                // halfScreenMinutes = 20/120, which is 10 seconds.
                int half = (int)((game.rightEdge - chas) / 2);
                float slicesInHalf = half / actualSliceWidth;
                float beatsInHalfScreen = slicesInHalf * 4;
                float halfScreenMinutes = beatsInHalfScreen / game.MasterSong.BPM;

                // Minutes times BPM gives beats, and dividing by four turns that into slices, so
                // actualBeats holds a slice count despite its name.
                double timeInMinutes = String.TotalMinutes * game.MasterSong.BPM;
                double actualBeats = timeInMinutes / 4;

                float actualXPosition = (float)(actualBeats * actualSliceWidth);

                // For the first half screen of time the grid stays still and the playhead moves
                // right from the header edge.
                if (String < TimeSpan.FromMinutes(halfScreenMinutes))
                {
                    currXPositionOnScreen = (int)(actualXPosition + chas);
                }
                else
                {
                    // After that the playhead stays at mid-grid and the grid scrolls instead. At
                    // 13 s in the example above, 3 s beyond the half screen is 6 beats, or 1.5
                    // slices. That gives xScrollOffsetForDraw = 1 and scrollOffset = 50 pixels.
                    String -= TimeSpan.FromMinutes(halfScreenMinutes);
                    timeInMinutes = String.TotalMinutes * game.MasterSong.BPM;
                    actualBeats = timeInMinutes / 4;
                    currXPositionOnScreen = (int)(half + chas);

                    int noSlices = (int)Math.Floor(actualBeats);
                    float diff = (float)(actualBeats - noSlices);
                    xScrollOffsetForDraw = noSlices;
                    scrollOffset = (diff * actualSliceWidth);
                }
            }
            else
            {
                // Outside playback there is no time-driven sub-column shift, so the user's scroll
                // position is drawn as is.
                scrollOffset = 0;
                xScrollOffsetForDraw = XScrollOffset;
            }

            // Middle-button drags under 2 pixels are snapped to zero so a tiny residual offset
            // doesn't shift the grid.
            if (Math.Abs(scrollOffsetForMiddleButton) < 2f)
            {
                scrollOffsetForMiddleButton = 0;
            }

            // A middle-button offset replaces scrollOffset only outside playback, because playback
            // owns the scroll.
            if (scrollOffsetForMiddleButton != 0)
            {
                if (Mode != SequencerMode.PlayBack)
                {
                    scrollOffset = scrollOffsetForMiddleButton;
                }
            }

            // Two columns beyond the visible count are drawn so that a partly visible column is
            // still filled when scrollOffset shifts the grid left.
            for (int x = xScrollOffsetForDraw; x < xScrollOffsetForDraw + numberOfVisibleColumns + 2; x++)
            {
                int currOffs = x - xScrollOffsetForDraw;

                if (x >= 0)
                {
                    int monoX = x;

                    // In playback the label index wraps by song length, so a looping song repeats
                    // its bar numbers instead of counting past the end.
                    if (Mode == SequencerMode.PlayBack)
                    {
                        if (game.MasterSong.SongLength > 0)
                        {
                            monoX = x % game.MasterSong.SongLength;
                        }
                    }

                    // Labels read bar:slice with four slices per bar. For example, monoX = 5 gives
                    // "2:2" and monoX = 8 gives "3:1".
                    string songAndBar = ((Math.Floor((double)monoX / 4)) + 1) + ":" + (((monoX % 4) + 1));

                    // The extra 30 pixels make room for the Mac-style menu bar, which
                    // DrawSequencer draws only in mouse mode outside playback.
                    Vector2 songAndBarPos = new Vector2(chas + currOffs * actualSliceWidth - scrollOffset, 10 + (((SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && MouseMode) && (Mode != SequencerMode.PlayBack)) ? (int)30 : 0));

                    // Colour is chosen from the unwrapped x: green for the cursor column when not
                    // playing, full white for the first slice of each bar, dimmed white for the
                    // rest.
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, songAndBar, songAndBarPos, (x == CursX && Mode != SequencerMode.PlayBack) ? Color.Green : (x % 4 == 0) ? Color.White : Color.White * 0.4f);

                    // Slice markers are 1-pixel lines running from the label row to the bottom
                    // edge, shifted with the same scrollOffset as the labels.
                    if (game.UserSettings.SliceMarkers)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle((int)(chas + currOffs * actualSliceWidth - scrollOffset), 40 + (((SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && MouseMode) && (Mode != SequencerMode.PlayBack)) ? (int)30 : 0), 1, game.bottomEdge), Color.White * 0.1f);
                    }
                }
            }

            // Half a row's height less one pixel, passed on to the row, label and volume-marker
            // helpers.
            int lineHeight = ((int)actualChannelHeight / 2) - 1;

            int currentY = 0;

            if (YScrollOffset < 0)
            {
                YScrollOffset = 0; //Hack fix for now don't know why we go negative mate.
            }

            // The selection tint is drawn in the channel's colour before the rows, so row content
            // appears on top of it.
            if (Mode == SequencerMode.AutomationEditor)
            {
                if (AutomationSelectStart != null && AutomationSelectEnd != null)
                {
                    int width = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;

                    // Selection x adds whole slices from X and quarter slices from Xsub. The width
                    // treats the VirtualizedX difference as a count of quarter-slice steps, so a
                    // difference of 8 spans two slices.
                    Rectangle automationRect = new Rectangle((int)(chas + ((AutomationSelectStart.X - XScrollOffset) * actualSliceWidth) + (int)(AutomationSelectStart.Xsub * (actualSliceWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (actualChannelHeight + channelGap))), (int)(actualSliceWidth / 4 * width), (int)(actualChannelHeight));

                    if (AutomationSelectStart.Y < game.MasterSong.OrderedChannels.Count)
                    {
                        // The channel type is found by a case-insensitive match between its name
                        // and the row channel's ChannelFormat. If nothing matches, no tint is
                        // drawn.
                        var channel = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == game.MasterSong.OrderedChannels[AutomationSelectStart.Y].ChannelFormat?.ToLower());

                        if (channel?.Color != (null))
                        {
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, automationRect, channel.Color * 0.5f);
                        }
                    }
                }
            }

            // currentY counts screen rows, not channels. Each channel takes one row, plus one for
            // its trigger FX and one for each visible automation lane when pro automation is on,
            // so later channels are pushed down.
            foreach (var channel in game.MasterSong.OrderedChannels)
            {

                DrawMasterSongData(xScrollOffsetForDraw, actualChannelHeight, lineHeight, channelGap, actualSliceWidth, channelHeaderWidth, chas, cy, currentY, channel);
                currentY++;

                if (game.MasterSong.UsingProAutomation)
                {

                    if (game.MasterSong.UsingProAutomation)
                    {
                        if (channel.ShowTriggerFx)
                        {
                            DrawTriggerFX(game, chas, actualSliceWidth, cx, cy, actualChannelHeight, xScrollOffsetForDraw, channel, currentY, lineHeight, chas);
                            currentY++;
                        }
                    }

                    if (game.MasterSong.UsingProAutomation)
                    {
                        if (channel.AutomationLanes != null)
                        {
                            // Each visible lane gets a full-width rectangle on its own row, placed
                            // with the same row pitch (height plus gap) and header offset as
                            // channel rows.
                            foreach (var lane in channel.AutomationLanes.Where(x => x.IsVisible))
                            {
                                Rectangle channelPosition = new Rectangle((int)chas, (int)((currentY - YScrollOffset) * (actualChannelHeight + channelGap) + headerSize), (int)(game.rightEdge - chas), (int)actualChannelHeight);
                                DrawProLane(game, actualChannelHeight, chas, xScrollOffsetForDraw, YScrollOffset, actualSliceWidth, channel, channelPosition, lane);
                                currentY++;
                            }
                        }
                    }
                }
            }

            // Loop names and the selection overlay are drawn after all rows so they sit above the
            // row contents.
            if (game.UserSettings.ShowLoopNames)
            {
                DrawLabels(game, xScrollOffsetForDraw, actualChannelHeight, channelGap, actualSliceWidth, chas, lineHeight);
            }

            DrawAutomationSelection(game, actualChannelHeight, channelGap, xScrollOffsetForDraw, actualSliceWidth, chas);

            // In playback only, automation appears as simple coloured lines per type, or as pro
            // lanes when the song uses pro automation.
            if (game.UserSettings.ShowAutomationInPlayback)
            {
                if (Mode == SequencerMode.PlayBack && !game.MasterSong.UsingProAutomation)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        // Automation types 0 to 3 are tied to the green, red, blue and yellow
                        // playback settings, and each type is drawn only if its setting is on.
                        if (x == 0 && game.UserSettings.GreenAutomationInPlayback || x == 1 && game.UserSettings.RedAutomationInPlayback || x == 2 && game.UserSettings.BlueAutomationInPlayback || x == 3 && game.UserSettings.YellowAutomationInPlayback)
                        {
                            DrawAutomationLines(game, actualChannelHeight, channelGap, xScrollOffsetForDraw, actualSliceWidth, chas, x);
                        }
                    }
                }

                if (Mode == SequencerMode.PlayBack && game.MasterSong.UsingProAutomation)
                {
                    DrawProLanes(game, actualChannelHeight, chas, xScrollOffsetForDraw, YScrollOffset, actualSliceWidth);
                }
            }

            // cy is worked out again because YScrollOffset may have been clamped to zero after the
            // first calculation.
            cy = CursY - YScrollOffset;

            // The cursor cell is inset by one pixel on every side and moves with scrollOffset, so
            // it stays aligned with its column during a middle-button drag.
            cursorRectangle = new Rectangle((int)(chas + (cx) * (actualSliceWidth)) + 1 - (int)scrollOffset, (int)(headerSize + (actualChannelHeight * cy) + (channelGap * cy)) + 1, (int)actualSliceWidth - 2, (int)(actualChannelHeight - 2));

            // The cursor is drawn only when CursY has a lane holder with a channel, so empty rows
            // show no cursor.
            if (game.MasterSong.LaneHolders != null && CursY < game.MasterSong.LaneHolders.Count)
            {
                if (game.MasterSong.LaneHolders[CursY].Channel != null)
                {

                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cursorRectangle, Color.White * 0.25f);

                    // Two nested boxes one pixel apart give the cursor a 2-pixel border.
                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, cursorRectangle, (Color.DarkGray) * 0.5f);
                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(cursorRectangle.X + 1, cursorRectangle.Y + 1, cursorRectangle.Width - 2, cursorRectangle.Height - 2), (Color.DarkGray) * 0.5f);
                }
            }

            if (Mode == SequencerMode.AutomationEditor)
            {
                // The automation cursor textures are drawn with non-premultiplied blending, and
                // the previous blend state is put back straight after them.
                var oldBlend = Solids.SpriteBatchManager.BlendState;
                Solids.SpriteBatchManager.BlendState = BlendState.NonPremultiplied;

                // In keyboard mode the selection's start and end are marked in blue and red. The
                // purple cursor at the sub-slice position is drawn in both modes.
                if (!MouseMode)
                {
                    if (AutomationSelectStart != null && AutomationSelectEnd != null)
                    {
                        Rectangle cursorPosition = GetAutomationCursorRect(AutomationSelectStart.X - XScrollOffset, AutomationSelectStart.Xsub, AutomationSelectStart.Y - YScrollOffset, chas, actualSliceWidth, actualChannelHeight, channelGap);

                        Solids.SpriteBatchManager.SpriteBatch.Draw(assets.AutomationCursor.GetTexture(), cursorPosition, null, Color.Blue);

                        Rectangle cursorPosition2 = GetAutomationCursorRect(AutomationSelectEnd.X - XScrollOffset, AutomationSelectEnd.Xsub, AutomationSelectEnd.Y - YScrollOffset, chas, actualSliceWidth, actualChannelHeight, channelGap);

                        Solids.SpriteBatchManager.SpriteBatch.Draw(assets.AutomationCursor.GetTexture(), cursorPosition2, null, Color.Red);
                    }
                }

                Rectangle cursorPosition3 = GetAutomationCursorRect(CursX - XScrollOffset, cursXSubPos, CursY - YScrollOffset, chas, actualSliceWidth, actualChannelHeight, channelGap);

                Solids.SpriteBatchManager.SpriteBatch.Draw(assets.AutomationCursor.GetTexture(), cursorPosition3, null, Color.Purple);

                Solids.SpriteBatchManager.BlendState = oldBlend;

                // Only the automation type being edited is drawn here, on top of the cursor
                // markers.
                DrawAutomationLines(game, actualChannelHeight, channelGap, xScrollOffsetForDraw, actualSliceWidth, chas, CurrentAutomationEdit);

                if (Mode == SequencerMode.AutomationEditor)
                {
                    if (AutomationSelectStart != null && AutomationSelectEnd != null)
                    {
                        int width = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;

                        Rectangle automationRect = new Rectangle((int)(chas + ((AutomationSelectStart.X - XScrollOffset) * actualSliceWidth) + (int)(AutomationSelectStart.Xsub * (actualSliceWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (actualChannelHeight + channelGap))), (int)(actualSliceWidth / 4 * width), (int)(actualChannelHeight));

                        if (AutomationSelectStart.Y < game.MasterSong.OrderedChannels.Count)
                        {
                            var channel = game.NGPackStorage.ChannelTypes.FirstOrDefault(CheckAutomationEditMode);

                            if (channel != null)
                            {
                                if (MouseMode)
                                {

                                    // Two 32-pixel handles sit just outside the selection. The
                                    // left one is kept from overlapping the header and the right
                                    // one from passing the right edge. Both are kept in fields, so
                                    // they hold this frame's positions after drawing ends.
                                    int automationRectX = automationRect.X - 32;

                                    if (automationRectX < chas)
                                        automationRectX = (int)chas;

                                    int automationRectRight = automationRect.Right;

                                    if (automationRectRight > game.rightEdge)
                                    {
                                        automationRectRight = (game.rightEdge - 32);
                                    }

                                    leftAutomationSliderRect = new Rectangle(automationRectX, automationRect.Y, 32, automationRect.Height);

                                    rightAutomationSliderRect = new Rectangle(automationRectRight, automationRect.Y, 32, automationRect.Height);

                                    // The handles are only drawn when dragAreaMode is off. Their
                                    // rectangles are still updated either way.
                                    if (!dragAreaMode)
                                    {
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, leftAutomationSliderRect, assets.AutoLineColor[CurrentAutomationEdit] * (hoveringLeftAutomation ? 0.95f : 0.5f));

                                        ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, leftAutomationSliderRect, Color.White * (hoveringLeftAutomation ? 0.95f : 0.5f));

                                        //This is the inverse of the start value
                                        float heightPer = 1f - GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).Start;

                                        //Get the amp value
                                        float autoValue = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).AmpStart;
                                        //Get Height of box
                                        int height = (int)(leftAutomationSliderRect.Height * autoValue);

                                        // The purple bar grows up from the handle's bottom in
                                        // proportion to AmpStart. For example, 0.5 on a 60-pixel
                                        // handle draws a 30-pixel bar.
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(leftAutomationSliderRect.X + 4, leftAutomationSliderRect.Bottom - height, 24, (int)(leftAutomationSliderRect.Height * autoValue)), Color.Purple * (hoveringLeftAutomation ? 0.95f : 0.5f));

                                        // The white marker sits at (1 − Start) of the height from
                                        // the top, so a higher Start value puts it higher on the
                                        // handle.
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(leftAutomationSliderRect.X, leftAutomationSliderRect.Y + (int)(leftAutomationSliderRect.Height * heightPer), 32, 2), Color.White * (hoveringLeftAutomation ? 0.95f : 0.5f));

                                        //---------------------------------------------
                                        //Right Block
                                        //---------------------------------------------

                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rightAutomationSliderRect, assets.AutoLineColor[CurrentAutomationEdit] * (hoveringRightAutomation ? 0.95f : 0.5f));

                                        ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, rightAutomationSliderRect, Color.White * (hoveringRightAutomation ? 0.95f : 0.5f));

                                        // The right handle reads the step at VirtualizedX − 1, the
                                        // last step inside the selection, and uses its End and
                                        // AmpEnd values.
                                        float heightPer2 = 1f - GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).End;
                                        float autoValue2 = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).AmpEnd;

                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(rightAutomationSliderRect.X + 4, rightAutomationSliderRect.Bottom - (int)(rightAutomationSliderRect.Height * autoValue2), 24, (int)(rightAutomationSliderRect.Height * autoValue2)), Color.Purple * (hoveringRightAutomation ? 0.95f : 0.5f));

                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(rightAutomationSliderRect.X, rightAutomationSliderRect.Y + (int)(rightAutomationSliderRect.Height * heightPer2), 32, 2), Color.White * (hoveringRightAutomation ? 0.95f : 0.5f));
                                    }

                                }
                            }

                        }
                    }
                }

                // The batch is restarted once the automation editor drawing ends, after the blend
                // state has been put back.
                Solids.SpriteBatchManager.RestartBatch();

            }

            if (Mode == SequencerMode.ProLanes)
            {
                // In the pro lane editor the lanes are drawn with the user's XScrollOffset.
                // Outside playback this is the same value as xScrollOffsetForDraw.
                DrawProLanes(game, actualChannelHeight, chas, XScrollOffset, YScrollOffset, actualSliceWidth);
            }

            // The playhead is a 3-pixel red line centred on currXPositionOnScreen. It spans the
            // full height, over the header row.
            if (Mode == SequencerMode.PlayBack)
            {

                //Render playback line!
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(currXPositionOnScreen - 1, 0, 3, game.bottomEdge), Color.Red);
            }

            // Channel headers are drawn after the grid so that scrolled blocks never cover them.
            DrawChannelHeaders(game, actualChannelHeight, chas, channelGap);
            DrawVolumeMarkers(game, xScrollOffsetForDraw, actualChannelHeight, channelGap, actualSliceWidth, chas, lineHeight);

            DrawStatusBar(game);

            // The Mac-style menus use the same condition as the 30-pixel label shift above, so the
            // two stay in step.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && (MouseMode && Mode != SequencerMode.PlayBack))
            {
                DrawMacMenus(game);
            }

        }
        ///wavePosition should just be a rect for where the waveform will be
        ///this function handles all the rendering etc...

        private void DrawWaveForm(Rectangle wavePosition, NGPackStorage.NGLoopModel loopModel, int slice, Color color, float opac = 1)
        {
            // waveFormBasicEffect is passed by reference, so the helper can set the shared effect
            // that later calls reuse.
            VectorHelpers.DrawWaveForm(loopModel, wavePosition, slice, color, ref waveFormBasicEffect);
        }

        /// <summary>
        /// Outlines the automation or trigger FX selection. In automation editing, everything
        /// outside it is also dimmed.
        /// </summary>
        private void DrawAutomationSelection(SelbevexCoreGame game, float actualChannelHeight, float channelGap, int xScrollOffsetForDraw, float actualSliceWidth, float chas)
        {
            if (Mode == SequencerMode.AutomationEditor || Mode == SequencerMode.TriggerFxEditor)
            {
                if (ShowAutomationSelect)
                {
                    // The width is in quarter-slice steps, as in DrawSequencer. With
                    // ShowAutomationSelect set, both selection ends must be present.
                    int width = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;

                    int channels = 1;

                    // In the trigger FX editor the selection covers rows start.Y to end.Y
                    // inclusive, so Y 2 to 4 gives three rows. Row gaps are not added to the
                    // height.
                    if (Mode == SequencerMode.TriggerFxEditor)
                    {
                        channels = (AutomationSelectEnd.Y + 1) - AutomationSelectStart.Y;
                    }

                    Rectangle automationRect = new Rectangle((int)(chas + ((AutomationSelectStart.X - XScrollOffset) * actualSliceWidth) + (int)(AutomationSelectStart.Xsub * (actualSliceWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (actualChannelHeight + channelGap))), (int)(actualSliceWidth / 4 * width), (int)(actualChannelHeight * channels));

                    // Four black rectangles frame the selection: full-height strips to its left
                    // and right, and strips above and below it within its own width. Together they
                    // dim everything else below the header.
                    Rectangle left = new Rectangle(0, (int)headerSize, automationRect.X, game.bottomEdge);
                    Rectangle right = new Rectangle(automationRect.Right, (int)headerSize, game.rightEdge - automationRect.Right, game.bottomEdge);

                    Rectangle upper = new Rectangle(automationRect.X, (int)headerSize, automationRect.Width, automationRect.Y - (int)headerSize);
                    Rectangle lower = new Rectangle(automationRect.X, automationRect.Bottom, automationRect.Width, (game.bottomEdge - automationRect.Bottom));

                    // The trigger FX editor only tints the selection grey and leaves the rest of
                    // the grid undimmed.
                    if (Mode == SequencerMode.AutomationEditor)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, left, Color.Black * 0.5f);
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, right, Color.Black * 0.5f);

                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, upper, Color.Black * 0.5f);
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, lower, Color.Black * 0.5f);

                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, automationRect, Color.DarkBlue * 0.4f);
                    }
                    else
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, automationRect, Color.Gray * 0.5f);
                    }
                }
            }
        }


        /// <summary>
        /// Draws one automation type as a single polyline per visible channel, joining the
        /// precomputed points of each block in its column.
        /// </summary>
        public void DrawAutomationLines(SelbevexCoreGame game, float actualChannelHeight, float channelGap, int xScrollOffsetForDraw, float actualSliceWidth, float chas, int automationType)
        {
            // One cached empty block per automation index, with five slots. Every missing block of
            // that type in this call reuses the same placeholder, so its vertex data is worked out
            // only once.
            SongData.BlockData[] emptyBlocksForProAutomationTypes = new SongData.BlockData[] { null, null, null, null, null };


            int currYPositionOnScreen = 0;
            foreach (var chan in game.MasterSong.OrderedChannels)
            {
                // Visibility counts channels only, one row each, so the extra trigger FX and lane
                // rows that pro automation adds are not skipped here.
                if (currYPositionOnScreen >= YScrollOffset && currYPositionOnScreen < YScrollOffset + NumberOfVisibleChannels)
                {
                    float currentY = headerSize + (actualChannelHeight * (currYPositionOnScreen - YScrollOffset)) + (channelGap * (currYPositionOnScreen - YScrollOffset));

                    // Columns start one to the left of the view at screen slot −1, so the line
                    // comes in from off-screen instead of starting at the first visible column.
                    int currXPositionOnScreen = -1;

                    Helpers.ColouredLinePointList ColouredLinePointList = new Helpers.ColouredLinePointList();

                    for (int x = xScrollOffsetForDraw - 1; x < xScrollOffsetForDraw + numberOfVisibleColumns + 2; x++)
                    {

                        // Negative columns are skipped, but the screen slot still advances so
                        // later columns stay aligned.
                        if (x >= 0)
                        {
                            var monoX = x;

                            // Playback wraps columns by song length, as the label row does, so a
                            // looping song shows its automation again.
                            if (Mode == SequencerMode.PlayBack && game.MasterSong.SongLength > 0)
                            {
                                monoX = x % game.MasterSong.SongLength;
                            }

                            Rectangle blockPosition = new Rectangle((int)(chas + (currXPositionOnScreen * actualSliceWidth) - scrollOffset), (int)currentY, (int)actualSliceWidth, (int)actualChannelHeight);

                            var localBlock = game.MasterSong.SafeGetBlock(monoX, chan);

                            bool deleteAfter = false;

                            // A missing block gets a new BlockData the first time; it is stored in
                            // the cache further down and reused after that.
                            if (localBlock == null)
                            {
                                if (emptyBlocksForProAutomationTypes[automationType] != null)
                                {
                                    localBlock = emptyBlocksForProAutomationTypes[automationType];
                                }
                                else
                                {
                                    localBlock = new SongData.BlockData();
                                    deleteAfter = true;
                                }
                            }

                            // Vertex data is worked out lazily and marked valid, so blocks whose
                            // automation is unchanged reuse their points on later frames.
                            if (localBlock.AutomationSystem[automationType].VertexValid == false)
                            {
                                localBlock.AutomationSystem[automationType].AutomationPointData = (SelbevexCoreGame.GameShortCut.MasterSong.CalculateVertex(localBlock, automationType));
                                localBlock.AutomationSystem[automationType].VertexValid = true;
                            }

                            // Points are mapped into the block's on-screen rectangle and appended,
                            // so one channel's blocks form a single continuous line.
                            ColouredLinePointList.Points.AddRange(localBlock.AutomationSystem[automationType].AutomationPoints.TranslatedPoints(blockPosition).Points);

                            // Only a newly created placeholder is stored; a block that came from
                            // the song is never put in the cache.
                            if (deleteAfter)
                            {
                                emptyBlocksForProAutomationTypes[automationType] = localBlock;
                            }

                        }
                        currXPositionOnScreen++;

                    }

                    // Each channel's line is drawn once after all its columns are collected, in
                    // the type's colour with black as the second colour.
                    ColouredLinePointList.Draw(assets.AutoLineColor[automationType], Color.Black);
                }
                currYPositionOnScreen++;
            }
        }

    }
}
