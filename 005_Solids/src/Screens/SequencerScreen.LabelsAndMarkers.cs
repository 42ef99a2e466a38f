/*
 * Draws the sequencer's overlay layer: short-lived value popups for mixer and automation edits,
 * loop-name labels over runs of blocks, the top menu bar and trigger-FX row headers. Screen rows
 * come from the vertical scroll window (YScrollOffset, NumberOfVisibleChannels), and each row's
 * top is headerSize plus one channel height and gap per row above it. DrawLabels ends the shared
 * sprite batch, opens one scissored batch per label, then starts the shared batch again, so it
 * must be called while that batch is open. channelsFakedByAutomations supplies the extra rows each
 * channel takes, so row indices count automation lanes. DrawMacMenus writes SelectedMacMenu and
 * SelectedMacMenuPos from the mouse position on every call.
 */
using static selbevex.NGPackStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Shows, for three seconds after a change, the mixer percentage beside each visible
        /// channel's volume bar, then the start and end values of the current automation selection.
        /// Each popup is a black rectangle with scaled text.
        /// </summary>
        void DrawVolumeMarkers(SelbevexCoreGame game, int xScrollOffsetForDraw, float actualChannelHeight, int channelGap, float actualSliceWidth, float channelHeaderActualSize, int lineHeight)
        {
            // The popups are bracketed by a batch restart before and after them.
            RestartBatch(false);

            // Counts every ordered channel, visible or not, so after the loop it equals the total
            // channel count.
            int channelCount = 0;
            foreach (var songChannel in game.MasterSong.OrderedChannels)
            {
                // Full alpha only for the cursor's row; it scales only the popup text's second
                // colour.
                float alpha = 0.6f;
                if (CursY == channelCount)
                {
                    alpha = 1f;
                }

                // Only rows inside the vertical scroll window are drawn; channelCount minus
                // YScrollOffset is the on-screen row.
                if (channelCount >= YScrollOffset && channelCount < YScrollOffset + NumberOfVisibleChannels)
                {

                    // First throws if no channel type is named "Master".
                    ChannelTypeModel ctm = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");


                    // Worked example: headerSize 40, channel height 60, gap 4, on-screen row 2
                    // gives 40 + 120 + 8 = 168.
                    float lheight = headerSize + (actualChannelHeight * (channelCount - YScrollOffset)) + (channelGap * (channelCount - YScrollOffset));
                    float regularWidth = 18;
                    // Scales an 18 px bar to the header width against a base of 159: a 318 px
                    // header gives 18 / 0.5 = 36 px.
                    float bugerWidth = regularWidth / ((159f / channelHeaderActualSize));
                    Rectangle tileDrawerClip = new Rectangle(0, (int)lheight, (int)channelHeaderActualSize, (int)(channelHeight * limitedVerticalZoom));
                    Rectangle tileDrawer = new Rectangle(0, (int)lheight, (int)channelHeaderActualSize, (int)(channelHeight * VerticalZoom));

                    // The bar hugs the header's right edge; it takes its top from the clip and its
                    // height from the unlimited-zoom rectangle.
                    Rectangle volumeMarkRect = new Rectangle((int)(tileDrawerClip.X + (tileDrawerClip.Width - bugerWidth)), tileDrawerClip.Y, (int)bugerWidth, tileDrawer.Height);
                    // MinValue means the mixer was never changed, so no popup appears until the
                    // first change.
                    if (songChannel.MixerLastChanged != DateTime.MinValue && (DateTime.Now - songChannel.MixerLastChanged).TotalSeconds < 3)
                    {

                        // Mixer is treated as a fraction: 0.5 is shown as "50.00%".
                        String label = (songChannel.Mixer * 100).ToString("0.00") + "%";
                        // The popup sits right of the bar, its top raised by the mixer fraction of
                        // the bar height: height 80 and mixer 0.75 put it 20 px below the bar top.
                        Rectangle volumePopup = new Rectangle(volumeMarkRect.X + volumeMarkRect.Width, volumeMarkRect.Y + (int)(volumeMarkRect.Height - (volumeMarkRect.Height * songChannel.Mixer)), (int)(tileDrawerClip.Width * 0.36f), (int)(tileDrawerClip.Height * 0.25f));

                        // Low mixer values would push the popup below the bar, so it is lifted
                        // until its bottom meets the bar's bottom.
                        if (volumePopup.Bottom > volumeMarkRect.Bottom)
                        {
                            volumePopup = new Rectangle(volumePopup.X, volumeMarkRect.Bottom - volumePopup.Height, volumePopup.Width, volumePopup.Height);
                        }
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, volumePopup, Color.Black);
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, label, new Vector2(volumePopup.X + 6, volumePopup.Y + 2), Color.White, Color.White * 0.15f * alpha, 0f, Vector2.Zero, new Vector2(0.60f * limitedVerticalZoom, 0.60f * limitedVerticalZoom), SpriteEffects.None, 1f);
                    }



                }
                channelCount++;
            }


            //left marker
            if (AutomationSelectStart != null)
            {
                // Same three-second window, measured from the last adjustment of the selection's
                // left edge.
                if(LastLeftAutomationAdjusted != DateTime.MinValue && (DateTime.Now - LastLeftAutomationAdjusted).TotalSeconds < 3)
                {
                    // Start and AmpStart are read at the selection start's virtualized column.
                    float axl = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).Start;

                    float axlamp = GetVirtualizedAutomation(AutomationSelectStart.VirtualizedX, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).AmpStart;

                    String labelStart = (axl * 100).ToString("0.00") + "%";
                    String labelStartAmp = (axlamp * 100).ToString("0.00") + "%";
                    // channelCount is now the total channel count, so this Y does not follow the
                    // selected row; only the clip's width and height are used below.
                    float lheight = headerSize + (actualChannelHeight * (channelCount - YScrollOffset)) + (channelGap * (channelCount - YScrollOffset));
                    
                    Rectangle tileDrawerClip = new Rectangle(0, (int)lheight, (int)channelHeaderActualSize, (int)(actualChannelHeight));

                    // Selection width in quarter-slice steps, matching the quarter-slice scale
                    // used for Xsub and for the width below.
                    int ovrlpWdth = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
                    // Start column is made screen-relative and floored at 0, then Xsub adds
                    // quarter slices: header 200, X 10, XScrollOffset 8, slice 40, Xsub 1 gives
                    // 200 + 80 + 10 + 1 = 291.
                    Rectangle wPosition = new Rectangle((int)(channelHeaderActualSize + ((Math.Max(0, AutomationSelectStart.X - XScrollOffset) * actualSliceWidth)) + (int)(AutomationSelectStart.Xsub * (actualSliceWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (actualChannelHeight + channelGap))), (int)((actualSliceWidth / 4) * ovrlpWdth), (int)actualChannelHeight);

                    int cursOffset = 0;
                    // The 32 px shift equals the width of the rectangle from
                    // GetAutomationCursorRect.
                    if (MouseMode)
                    {
                        cursOffset = 32;
                    }



                    // Placed left of the start point; its Y falls as the value falls: 1 puts it at
                    // the row top, 0 a full row plus gap lower.
                    Rectangle volumePopup = new Rectangle((int)(wPosition.X - (tileDrawerClip.Width * 0.36f) - cursOffset), wPosition.Y + (int)((actualChannelHeight + channelGap) * (1 - axl)), (int)(tileDrawerClip.Width * 0.36f), (int)(tileDrawerClip.Height * 0.5f));
                 
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, volumePopup, Color.Black);
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, labelStart, new Vector2(volumePopup.X + 6, volumePopup.Y + 2), Color.White, Color.White * 0.15f, 0f, Vector2.Zero, new Vector2(0.60f * VerticalZoom, 0.60f * VerticalZoom), SpriteEffects.None, 1f);
                    // The amplitude line sits a quarter of the row height below the value line.
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, labelStartAmp, new Vector2(volumePopup.X + 6, volumePopup.Y + 2 + tileDrawerClip.Height * 0.25f), Color.White, Color.White * 0.15f, 0f, Vector2.Zero, new Vector2(0.60f * VerticalZoom, 0.60f * VerticalZoom), SpriteEffects.None, 1f);
                }
            }



            //right marker
            if (AutomationSelectEnd != null)
            {
                if (LastRightAutomationAdjusted != DateTime.MinValue && (DateTime.Now - LastRightAutomationAdjusted).TotalSeconds < 3)
                {
                    // Values come from the column just before the end position; the > 0 test keeps
                    // that index from going negative, and a null result skips the popup.
                    if (AutomationSelectEnd.VirtualizedX>0 && GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong) != null)
                    {

                        float axr = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).End;
                        float axramp = GetVirtualizedAutomation(AutomationSelectEnd.VirtualizedX - 1, AutomationSelectStartChannel, CurrentAutomationEdit, game.MasterSong).AmpEnd;

                        String labelEnd = (axr * 100).ToString("0.00") + "%";
                        String labelEndAmp = (axramp * 100).ToString("0.00") + "%";
                        float lheight = headerSize + (actualChannelHeight * (channelCount - YScrollOffset)) + (channelGap * (channelCount - YScrollOffset));


                        Rectangle tileDrawerClip = new Rectangle(0, (int)lheight, (int)channelHeaderActualSize, (int)(actualChannelHeight));

                        int ovrlpWdth = AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX;
                        // Mirrors the left marker, but the end column is capped at the visible
                        // column count.
                        Rectangle wPosition = new Rectangle((int)(channelHeaderActualSize + ((Math.Min(numberOfVisibleColumns, AutomationSelectEnd.X - XScrollOffset) * actualSliceWidth)) + (int)(AutomationSelectEnd.Xsub * (actualSliceWidth / 4f)) + 1), (int)(headerSize + ((AutomationSelectStart.Y - YScrollOffset) * (actualChannelHeight + channelGap))), (int)((actualSliceWidth / 4) * ovrlpWdth), (int)actualChannelHeight);
                        
                        int cursOffset = 0; 
                        if (MouseMode)
                        {
                            cursOffset = 32;
                        }

                        // Placed right of the end point and pulled left so it never passes
                        // game.rightEdge.
                        Rectangle volumePopup = new Rectangle(Math.Min(game.rightEdge - (int)(tileDrawerClip.Width * 0.36f),wPosition.X + cursOffset), wPosition.Y + (int)((actualChannelHeight + channelGap) * (1 - axr)), (int)(tileDrawerClip.Width * 0.36f), (int)(tileDrawerClip.Height * 0.5f));
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, volumePopup, Color.Black);
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, labelEnd, new Vector2(volumePopup.X + 6, volumePopup.Y + 2), Color.White, Color.White * 0.15f, 0f, Vector2.Zero, new Vector2(0.6f * VerticalZoom, 0.6f * VerticalZoom), SpriteEffects.None, 1f);
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, labelEndAmp, new Vector2(volumePopup.X + 6, volumePopup.Y + 2 + tileDrawerClip.Height * 0.25f), Color.White, Color.White * 0.15f, 0f, Vector2.Zero, new Vector2(0.6f * VerticalZoom, 0.6f * VerticalZoom), SpriteEffects.None, 1f);
                    }
                }
            }
            RestartBatch(false);
        }


        /// <summary>
        /// Extra rows a channel takes below itself: its visible automation lanes plus one
        /// trigger-FX row when shown. With pro automation off or lanes null it is 0, even if
        /// ShowTriggerFx is set; e.g. 3 lanes with 2 visible plus trigger FX gives 3.
        /// </summary>
        private int channelsFakedByAutomations(SongData song, SongData.Channel songChannel)
        {
            if (song.UsingProAutomation && songChannel.AutomationLanes != null)
            {
                return songChannel.AutomationLanes.Count(x => x.IsVisible) + ((song.UsingProAutomation && songChannel.ShowTriggerFx == true) ? 1 : 0);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Total row count for the song; unlike channelsFakedByAutomations it counts every lane,
        /// visible or not: 4 channels, lanes of 2 and 3, one trigger-FX row gives 4 + 5 + 1 = 10.
        /// </summary>
        private int channelLanes(SongData song)
        {
            if (song.UsingProAutomation)
            {
                return song.Channels.Count + song.Channels.Where(x => x.AutomationLanes != null).Sum(x => x.AutomationLanes.Count) + song.Channels.Count(x => x.ShowTriggerFx == true);
            }
            else
            {
                return song.Channels.Count;
            }
        }

        /// <summary>
        /// For each visible channel row, writes the loop name once at the start of each run of
        /// consecutive blocks using the same loop, clipped to the run's width.
        /// </summary>
        void DrawLabels(SelbevexCoreGame game, int xScrollOffsetForDraw, float actualChannelHeight, int channelGap, float actualSliceWidth, float channelHeaderActualSize, int lineHeight)
        {
            // Each label needs its own Begin with a scissor rasterizer state, so the shared batch
            // is ended here and restarted at the end.
            Solids.SpriteBatchManager.EndBatch();

            int channelCount = 0;
            // Row index counting automation rows, used for the scroll window and selection tests;
            // channelCount counts channels only.
            int realChannelCount = 0;

            foreach (var songChannel in game.MasterSong.OrderedChannels)
            {
                if (realChannelCount >= YScrollOffset && realChannelCount < YScrollOffset + NumberOfVisibleChannels)
                {
                    ChannelTypeModel slotType = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                    if(songChannel.ChannelFormat != null)
                    {
                        // A channel format is matched to a type by case-insensitive name; if none
                        // matches, slotType is null and the channel row is skipped.
                        slotType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                    }


                    if (slotType != null) 
                    {
                        float lheight = headerSize + actualChannelHeight * (realChannelCount - YScrollOffset) + channelGap * (realChannelCount - YScrollOffset); ;
                        // Loop of the previous column, so a label is drawn only where a new run
                        // begins.
                        NGLoopModel prevloop = null;

                        // i is the song column and j the screen column; two extra columns cover
                        // partially scrolled columns, and negative columns are skipped.
                        for (int j = 0, i = xScrollOffsetForDraw; i < xScrollOffsetForDraw + numberOfVisibleColumns + 2; i++, j++)
                        {
                            if (i >= 0)
                            {
                                int xp = i;

                                if (Mode == SequencerMode.PlayBack)
                                {
                                    // Playback wraps columns around the song; SongLength must be
                                    // non-zero, since integer modulo by zero throws.
                                    xp = i % game.MasterSong.SongLength;
                                }

                                Color tileDrawerColor = slotType.Color;
                                if (Mode == SequencerMode.LoopEditor)
                                {
                                    if (xp >= SelectStart.X && xp <= SelectEnd.X && realChannelCount >= SelectStart.Y && realChannelCount <= SelectEnd.Y)
                                    {
                                        tileDrawerColor = Color.Blue;
                                    }
                                    if (xp == CursX && realChannelCount == CursY)
                                    {
                                        tileDrawerColor = Color.White;
                                    }
                                }

                                NGLoopModel loop = null;
                                
                                
                                // scrollOffset is a pixel shift applied on top of the whole-column
                                // scroll.
                                Vector2 lineDrawer = new Vector2(channelHeaderActualSize + (j * actualSliceWidth) - scrollOffset, 10);
                                // The label area is the bottom 25 px of the row.
                                Rectangle tileDrawer = new Rectangle((int)lineDrawer.X, (int)lheight + (int)actualChannelHeight - 25, (int)actualSliceWidth, (int)actualChannelHeight);
                                
                                var block = game.MasterSong.SafeGetBlock(xp, songChannel);
                                int blocksJoined = 1;
                                if (block != null && block.Pack != null && block.Loop != null)
                                {
                                    var pack = slotType.Packs.FirstOrDefault(x => x.PackId == block.Pack);
                                    loop = pack?.Loops.FirstOrDefault(x => x.Id == block.Loop);
                                    if (loop != null)
                                    {
                                        String label = loop.Name;

                                        // Loop objects are compared by reference; column 0 always
                                        // starts a label.
                                        if (loop != prevloop || xp == 0)
                                        {
                                            double joinedSliceWidth = actualSliceWidth;
                                            
                                            int n = 0;
                                            
                                            bool break_out = false;
                                            
                                            var songLength = game.MasterSong.SongLength;
                                            // With a song length of 0 or less the run stays one
                                            // column wide.
                                            if (songLength > 0)
                                            {
                                                // Counts following columns holding the same loop id,
                                                // wrapping through n % songLength: a loop in columns
                                                // 4 to 6 matches at n = 1 and 2 and stops at n = 3,
                                                // giving blocksJoined 3; after n passes 32 the scan
                                                // ends.
                                                while (!break_out)
                                                {
                                                    n++;
                                                    var nblock = game.MasterSong.SafeGetBlock((xp + (n % songLength)), songChannel);
                                                    if (nblock != null)
                                                    {
                                                        var npack = slotType.Packs.FirstOrDefault(x => x.PackId == nblock.Pack);
                                                        var nloop = npack?.Loops.FirstOrDefault(x => x.Id == nblock.Loop);
                                                        if (nloop != null && nloop.Id == loop.Id)
                                                        {
                                                            joinedSliceWidth += actualSliceWidth;
                                                            blocksJoined++;
                                                        }
                                                        else
                                                        {
                                                            break_out = true;
                                                            break;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        break_out = true;
                                                        break;
                                                    }
                                                    if (n > 32)
                                                    {
                                                        break_out = true;
                                                    }
                                                }
                                            }

                                            // Runs that start left of the view keep their text
                                            // just inside the header edge.
                                            var textPos = new Vector2(Math.Max(tileDrawer.X + 3, channelHeaderActualSize + 3), tileDrawer.Y + 2);
                                            var actualTextSize = assets.esfont.MeasureString(label);
                                            // The clip width never exceeds what the text needs.
                                            if (actualTextSize.X < joinedSliceWidth)
                                            {
                                                joinedSliceWidth = actualTextSize.X;
                                            }
                                            
                                            var nextblock = game.MasterSong.SafeGetBlock(xp + 1, songChannel);
                                            // On the last block of a run, text that would pass the
                                            // tile's right edge is moved left to end at it.
                                            if (nextblock == null || nextblock.Loop != block.Loop)
                                            {
                                                if (textPos.X + joinedSliceWidth > tileDrawer.Right)
                                                {
                                                    textPos = new Vector2((float)(tileDrawer.Right - joinedSliceWidth), textPos.Y);
                                                }
                                            }
                                            
                                            //following blocks
                                            var xlpb = channelHeaderActualSize + ((j + blocksJoined) * actualSliceWidth) - scrollOffset;
                                            if ((textPos.X + joinedSliceWidth) > xlpb)
                                            {
                                                joinedSliceWidth = xlpb - textPos.X;
                                            }

                                            Rectangle clampper = new Rectangle((int)textPos.X, (int)textPos.Y, (int)joinedSliceWidth, 25);
                                        
                                            // A new state is built for each label with scissoring
                                            // on; the device's ScissorRectangle is set before
                                            // Begin, and Immediate sorting draws while it is still
                                            // in force.
                                            var rst = new RasterizerState();

                                            rst.MultiSampleAntiAlias = true;
                                            rst.ScissorTestEnable = true;
                                            rst.FillMode = FillMode.Solid;
                                            rst.CullMode = CullMode.CullCounterClockwiseFace;
                                            rst.DepthBias = 0;
                                            rst.SlopeScaleDepthBias = 0f;
                                            Solids.SpriteBatchManager.SpriteBatch.GraphicsDevice.ScissorRectangle = clampper;
                                            rst.ScissorTestEnable = true;
                                            Solids.SpriteBatchManager.SpriteBatch.Begin(samplerState: SamplerState.AnisotropicClamp, blendState: BlendState.AlphaBlend
                                                    ,depthStencilState: DepthStencilState.None
                                                    ,rasterizerState: rst
                                                    ,sortMode: SpriteSortMode.Immediate);
                                            // Eight one-pixel offsets draw a half-transparent
                                            // black outline before the white text on top.
                                            for (int x = -1; x < 2; x++)
                                            {
                                                for(int y = -1; y < 2; y++)
                                                {
                                                    if (x != 0 || y != 0)
                                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, label, textPos + new Vector2(x, y), Color.Black * .5f);
                                                }
                                            }
                                            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, label, textPos, Color.White);
                                            Solids.SpriteBatchManager.SpriteBatch.End();

                                        }
                                        // An empty block or unknown loop resets prevloop, so the
                                        // next match starts a fresh label.
                                        prevloop = loop;
                                    }
                                    else
                                    {
                                        prevloop = null;
                                    }
                                }
                                else
                                {
                                    prevloop = null;
                                }
                            }
                        }
                    }
                }
                channelCount++;
                realChannelCount++;
                // Automation lanes shown under this channel push the next channel's row index
                // down.
                realChannelCount += channelsFakedByAutomations(game.MasterSong, songChannel);
            }

            Solids.SpriteBatchManager.StartBatch();
        }

        /// <summary>
        /// A 32 px wide cursor centred on a quarter-slice position, with x and y already
        /// screen-relative: chas 200, x 2, slice 40, subx 3 gives 200 + 80 + 30 + 1 - 16 = 295.
        /// </summary>
        public Rectangle GetAutomationCursorRect(int x, int subx, int y, float chas, float actualSliceWidth, float actualChannelHeight, float channelGap)
        {
            return new Rectangle((int)(chas + ((x * actualSliceWidth)) + (int)(subx * (actualSliceWidth / 4f)) + 1) - 16, (int)(headerSize + (y * (actualChannelHeight + channelGap))), 32, (int)actualChannelHeight);
        }

        /// <summary>
        /// Maps automation point ax of a block to screen space inside wPosition, recalculating the
        /// block's point data first if it is marked invalid.
        /// </summary>
        public Vector2 GetAutomationVector(int ax, Rectangle wPosition, SongData.BlockData block, int automationSet)
        {
            // Point data is cached on the block and rebuilt only while VertexValid is false.
            if (!block.AutomationSystem[automationSet].VertexValid)
            {
                block.AutomationSystem[automationSet].AutomationPointData = SelbevexCoreGame.GameShortCut.MasterSong.CalculateVertex(block, automationSet); ;
                block.AutomationSystem[automationSet].VertexValid = true;
            }

            // ax is both the data index and a 1/128 step across the rectangle: ax 64 lands
            // halfway.
            float ax1 = ax / 128f;

            // Y is flipped so higher values draw higher: a point value of 0.25 sits 75% down.
            float ay1 = 1 - block.AutomationSystem[automationSet].AutomationPointData[ax].Y;
            return new Vector2(wPosition.X + (wPosition.Width * ax1), wPosition.Y + (wPosition.Height * (ay1)));
        }

        /// <summary>
        /// Lays out the main menu titles across a 30 px bar, highlights and records the title under
        /// the mouse, and in full screen draws the restore and close buttons at the right edge.
        /// </summary>
        public void DrawMacMenus(SelbevexCoreGame game)
        {
            var options = Menus.MainMenu.Options(game, null, this, false);
            int totalWidth = 0;
            for (int i = 0; i < options.Count; i++)
            {
                // MMText is preferred when it is not blank.
                var tex = String.IsNullOrWhiteSpace(options[i].MMText) ? options[i].Text : options[i].MMText;
                totalWidth += (int)game.Assets.esfont.MeasureString(tex).X;
            }

            int extrasize = game.rightEdge - totalWidth;

            // Spare width is split evenly between titles, so options must not be empty: rightEdge
            // 1000, text 600 and 8 titles gives 50, later capped at 20.
            var eachXExtraspace = extrasize / options.Count;

            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, 30), null, Color.White * 0.75f);

            // The last 120 px hold two 60 px buttons, restore then close, each shaded while
            // hovered.
            if (game.Settings.FullScreen)
            {
                if(hoveringRestoreButton)
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 120, 0, 60, 30), Color.Black * 0.5f);
                if(hoveringCloseButton)
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(game.rightEdge - 60, 0, 60, 30), Color.Red * 0.5f);

                Solids.SpriteBatchManager.SpriteBatch.Draw(game.Assets.MacMenuButtons.GetTexture(), new Vector2(game.rightEdge - 120, 0), Color.White);
            }
            if (eachXExtraspace > 20)
            {
                eachXExtraspace = 20;
            }
            // The first title starts half a gap in.
            var workingX = eachXExtraspace / 2;
            // Cleared each call so it stays null when no title is under the mouse.
            SelectedMacMenu = null;
            
            for (int i = 0; i < options.Count; i++)
            {
                var tex = String.IsNullOrWhiteSpace(options[i].MMText) ? options[i].Text : options[i].MMText;
                var meas = game.Assets.esfont.MeasureString(tex);
                // The hit area reaches a quarter gap left of the text and as far right: with a gap
                // of 20 it starts 5 px early and is 10 px wider than the text.
                Rectangle menuSizer = new Rectangle(workingX - (eachXExtraspace / 4), 0, (int)meas.X + (eachXExtraspace / 2), 30);
                if (menuSizer.Contains(mousePos))
                {
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, menuSizer, null, Color.Black * 0.5f);
                    SelectedMacMenu = options[i];
                    SelectedMacMenuPos = menuSizer;
                }
                Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont, tex, new Vector2(workingX, 5), Color.Black);
                // Moves past the text plus one full gap.
                workingX += (int)(meas.X + eachXExtraspace);
            }

        }

        /// <summary>
        /// Draws the header cell for a channel's trigger-FX row: a black fill tinted with the
        /// channel type colour and the channel name followed by " TFX". channelCount is the row
        /// index.
        /// </summary>
        private void DrawTriggerFXHeader(SelbevexCoreGame game, float actualChannelHeight, float channelHeaderActualSize, float channelGap, SongData.Channel songChannel, int channelCount)
        {
            // The cell starts 30 px from the left edge.
            int sx = 30;

            Solids.SpriteBatchManager.BlendState = BlendState.NonPremultiplied;



            float alpha = 0.3f;
            // The active header row is drawn at 0.9 alpha, others at 0.3.
            if (activeHeaderChan == channelCount)
            {
                alpha = 0.9f;
            }

            if (channelCount >= YScrollOffset && channelCount < YScrollOffset + NumberOfVisibleChannels)
            {

                ChannelTypeModel ctm = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                if (songChannel.ChannelFormat != null)
                {
                    // Same type lookup as DrawLabels; no match skips the header.
                    ctm = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                }


                if (ctm != null)
                {


                    float lheight = headerSize + actualChannelHeight * (channelCount - YScrollOffset) + channelGap * (channelCount - YScrollOffset);

                    var cuthw = channelHeaderActualSize;
                    float regularWidth = 18;
                    // Same bar width as in DrawVolumeMarkers; the fill stops short of it, leaving
                    // that strip at the right undrawn.
                    float bugerWidth = regularWidth / ((159f / channelHeaderActualSize));
                    Rectangle drawer = new Rectangle(sx, (int)lheight, (int)cuthw - sx, (int)(actualChannelHeight));

                    Rectangle cut = new Rectangle(drawer.X, drawer.Y, (int)(drawer.Width - bugerWidth), drawer.Height);


                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cut, Color.Black);
                    // While the mouse is over the headers, the active row's tint is halved.
                    if (!mouseOverHeaders || activeHeaderChan != channelCount)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cut, ctm.Color * 0.75f * alpha);
                    }
                    else if(mouseOverHeaders)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cut, ctm.Color * 0.75f * alpha * .5f);
                    }


                    var actualName = songChannel.Name + " TFX";

                    String label = "";
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, actualName, new Vector2(drawer.X + 5, drawer.Y + drawer.Height * 0.05f), ctm.Color, 0f, Vector2.Zero, new Vector2(0.75f * limitedVerticalZoom, 0.75f * limitedVerticalZoom), SpriteEffects.None, 1f);
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, label, new Vector2(drawer.X + 5, drawer.Y + drawer.Height * 0.3f), ctm.Color, 0f, Vector2.Zero, new Vector2(0.65f * limitedVerticalZoom, 0.65f * limitedVerticalZoom), SpriteEffects.None, 1f);
                }
            }
        }
    }
}
