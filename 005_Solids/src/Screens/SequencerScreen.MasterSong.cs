/*
 * Draws one channel row of the sequencer grid for the master song. For each visible column it
 * shades the selection and the cursor, looks up the loop placed in that cell through the channel's
 * type and pack, and renders either visualizer images or a waveform, with slice numbers and short
 * timed flash bars. Cell positions come from the scroll offsets, slice width and header size the
 * caller passes in. Cursor, selection, mode and flash timestamps are read from the screen's shared
 * state, and trigger effects are laid over the row after its cells. A helper compares a channel
 * type's name with the format of the channel where an automation selection started.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MoreLinq;
using Newtonsoft.Json;
using Color = Microsoft.Xna.Framework.Color;
using static selbevex.Screens.ContextMenu;
using System.Xml.Serialization;
using selbevex.AudioEngine.Effects.Effectors;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using System.Xml.Linq;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {

        public enum VizDisplayMode
        {
            CircurlarFFT,
            Animated,
            FFTMirror,
            WaveFormMirror
        }

        public enum AutomationEditMode
        {
            Volume,
            Red,
            Blue,
            Echo
        }

            // The per-channel row of the grid: the decompiler's display class `ds` made a normal method; DrawSequencer passes its locals
            private void DrawMasterSongData(int xScrollOffsetForDraw, float actualChannelHeight, int lineHeight, int channelGap, float actualSliceWidth, float channelHeaderActualSize, float chas, int cy, int channelCount, SongData.Channel songChannel)
            {
                var ago = this;
                var game = SelbevexCoreGame.GameShortCut;
                // Only rows inside the vertical scroll window are drawn: with YScrollOffset 2 and
                // NumberOfVisibleChannels 4, rows 2 to 5 pass and every other row draws nothing.
                if (channelCount >= ago.YScrollOffset && channelCount < ago.YScrollOffset + ago.NumberOfVisibleChannels)
                {
                    // The row falls back to the type named "Master", and First throws if no such
                    // type exists, even when the channel names its own format.
                    var channelType = game.NGPackStorage.ChannelTypes.First(x => x.Name == "Master");
                    if (songChannel.ChannelFormat != null)
                    {
                        // The name match ignores case. An unknown format yields null here, and the
                        // check below then skips the whole row.
                        channelType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                    }
                    if (channelType != null)
                    {
                        // Rows stack below the header, each taking its height plus the screen's
                        // gap: headerSize 40, height 60, gap 4, channelCount 5 and YScrollOffset 2
                        // give 40 + 180 + 12 = 232.
                        float y = ago.headerSize + actualChannelHeight * (channelCount - ago.YScrollOffset) + ago.channelGap*(channelCount - ago.YScrollOffset);
                        NGPackStorage.NGLoopModel block = null;
                        // x is the song column and z the on-screen column counted from 0. Two
                        // extra columns are drawn so that cells partly scrolled in at the edges
                        // are still covered.
                        for (int z = 0, x = xScrollOffsetForDraw; x < xScrollOffsetForDraw + ago.numberOfVisibleColumns + 2; x++, z++)
                        {

                            // Negative song columns draw nothing, but z still advances, so later
                            // cells keep their screen positions.
                            if (x < 0) continue;

                            var xskip = x;
                            // In playback the column wraps around the song, so with SongLength 16
                            // column 18 shows column 2.
                            if (ago.Mode == SequencerMode.PlayBack)
                                xskip = x % game.MasterSong.SongLength;

                            var midColor = channelType.Color;
                            // The cell's left edge subtracts scrollOffset, which shifts the whole
                            // row by a sub-column pixel amount.
                            var pct = new Vector2(chas + z * actualSliceWidth - ago.scrollOffset, 10);
                            var rect = new Rectangle((int)pct.X, (int)y, (int)actualSliceWidth, (int)actualChannelHeight);
                            // A 2-pixel strip drawn lineHeight below the top of the row; it is
                            // filled only when the cell holds a loop.
                            var tinyRect = new Rectangle((int)pct.X, (int)(y + lineHeight), (int)actualSliceWidth, (int)2);

                            // The selection test is inclusive on both axes. The cursor cell inside
                            // the selection is drawn cyan instead of blue.
                            if (xskip >= ago.SelectStart.X && xskip <= ago.SelectEnd.X && channelCount >= ago.SelectStart.Y && channelCount <= ago.SelectEnd.Y)
                            {
                                var s = Color.Blue;
                                if (xskip == ago.CursX && channelCount == ago.CursY)
                                {
                                    s = Color.Cyan;
                                }
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rect, s * .6f);

                            }
                            else
                            {
                                if (xskip == ago.CursX && channelCount == ago.CursY)
                                {
                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rect, Color.White * .25f);
                                }
                            }


                            block = null;
                            var songBlock = game.MasterSong.SafeGetBlock(xskip, songChannel);
                            // A cell draws its loop only if both ids are set and they resolve to a
                            // pack and a loop in this channel type.
                            if (songBlock != null && songBlock.Pack != null && songBlock.Loop != null)
                            {
                                var pack = channelType.Packs.FirstOrDefault(p => p.PackId == songBlock.Pack);
                                block = pack?.Loops.FirstOrDefault(l => l.Id == songBlock.Loop);
                                if (block != null)
                                {
                                    float alphaMultiplier = 1f;
                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tinyRect, midColor * .5f);
                                    float skipMute = .8f;
                                    // A cell is dimmed when its channel is muted, or when any
                                    // channel is soloed and this one is not.
                                    if (songChannel.IsMuted || (game.MasterSong.Channels.Any(c => c.IsSolo) && !songChannel.IsSolo))
                                    {
                                        skipMute = .15f;
                                        alphaMultiplier = 0.2f;
                                    }
                                    // skipMute goes only to DrawWaveForm. The cursor cell,
                                    // selected cells and playback raise it back to full.
                                    if (xskip == ago.CursX && channelCount == ago.CursY)
                                    {
                                        skipMute = 1f;

                                    }

                                    if (xskip >= ago.SelectStart.X && xskip <= ago.SelectEnd.X && channelCount >= ago.SelectStart.Y && channelCount <= ago.SelectEnd.Y)
                                    {
                                        skipMute = 1f;
                                    }

                                    if (ago.Mode == SequencerMode.PlayBack)
                                    {
                                        skipMute = 1f;
                                    }

                                    var waveColor = channelType.Color;
                                    if (game.UserSettings.MonoWaveform)
                                    {
                                        waveColor = Color.DarkGray;
                                    }
                                    // The background tint is 20% of the wave colour, so a dimmed
                                    // cell gets 0.2 × 0.2 = 4%.
                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rect, waveColor * .2f  * alphaMultiplier);

                                    // Visualizer and waveform images are left out while an
                                    // InsertLoopScreen is open.
                                    if (ScreenManager.GetScreenOfType<InsertLoopScreen>() == null)
                                    {
                                        if (channelType.Name == "Master")
                                        {
                                            // Master cells stack two images: a background chosen
                                            // by loop id and an overlay chosen by the block's
                                            // slice index.
                                            Solids.SpriteBatchManager.SpriteBatch.Draw(Solids.VizBgs[block.Id], rect, Color.White);
                                            Solids.SpriteBatchManager.SpriteBatch.Draw(ago.assets.VizTypes[songBlock.Slice], rect, Color.White);
                                        }
                                        else
                                        {
                                            ago.DrawWaveForm(rect, block, songBlock.Slice, midColor, skipMute);
                                        }
                                         
                                    }
                                    ExtendSpriteBatch.DrawLine(Solids.SpriteBatchManager.SpriteBatch, new Vector2(rect.X, rect.Y), new Vector2(rect.X, rect.Y + rect.Height), Color.White * .2f);

                                    // Faint bands cover the second and fourth quarters of the
                                    // cell. With width 80 they span x+20 to x+40 and x+60 to x+80.
                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle((int)(rect.X + (actualSliceWidth / 4) * 1), rect.Y, (int)(actualSliceWidth / 4), rect.Height), Color.White * 0.02f);
                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle((int)(rect.X + (actualSliceWidth / 4) * 3), rect.Y, (int)(actualSliceWidth / 4), rect.Height), Color.White * 0.02f);

                                    ExtendSpriteBatch.DrawLine(Solids.SpriteBatchManager.SpriteBatch, new Vector2(rect.X + rect.Width, rect.Y), new Vector2(rect.X + rect.Width, rect.Y + rect.Height), Color.White * .2f);


                                    if (game.UserSettings.ShowSliceNumbers)
                                    {
                                        // Slice indices are stored from 0 and shown from 1.
                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(game.Assets.esfont, (songBlock.Slice+1).ToString(), new Vector2(rect.Right-16, rect.Y+2), Color.White*0.7f, 0, Vector2.Zero, 0.7f, SpriteEffects.None, 1f);
                                    }

                                    if (xskip == ago.CursX && channelCount == ago.CursY)
                                    {
                                        // mrdc at MinValue or MaxValue means no timestamp is set.
                                        // Otherwise a red bar grows across the cursor cell over
                                        // 200 ms, so 100 ms after the stamp it is half the cell
                                        // wide.
                                        if (ago.mrdc > DateTime.MinValue && ago.mrdc < DateTime.MaxValue)
                                        {
                                            var span = (int)(DateTime.Now - ago.mrdc).TotalMilliseconds;
                                            var pc = ((float)span / 200f);
                                            var pr = new Rectangle(rect.X, rect.Y, (int)(rect.Width * pc), rect.Height);

                                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, pr, Color.Red * 0.5f);
                                        }
                                    }

                                }
                            }

                            // The green bar covers a span of columns that starts at the cursor and
                            // is as wide as the selection, on the selected rows. With the cursor
                            // at 4 and a selection from 2 to 5, it covers columns 4 to 7.
                            if (xskip >= ago.CursX && xskip <= ago.CursX + (int)(ago.SelectEnd.X - ago.SelectStart.X))
                            {
                                if (channelCount >= ago.SelectStart.Y && channelCount <= ago.SelectEnd.Y)
                                {
                                    // Like the red bar, the green bar grows over 200 ms from mrcc
                                    // and is skipped while mrcc is at MinValue or MaxValue.
                                    if (ago.mrcc > DateTime.MinValue && ago.mrcc < DateTime.MaxValue)
                                    {
                                        var span = (int)(DateTime.Now - ago.mrcc).TotalMilliseconds;
                                        var pc = ((float)span / 200f);
                                        var pr = new Rectangle(rect.X, rect.Y, (int)(rect.Width * pc), rect.Height);

                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, pr, Color.Green * 0.5f);
                                    }
                                }
                            }
                        }       

                        // TriggerFX over the cells, unless the channel shows them in its own TriggerFX lane (pro automation)
                        if ((ago.Mode == SequencerMode.TriggerFxEditor || (ago.Mode == SequencerMode.PlayBack && game.UserSettings.ShowTFXDuringPlayback)) && !(game.MasterSong.UsingProAutomation && songChannel.ShowTriggerFx))
                            ago.DrawTriggerFX(game, chas, actualSliceWidth, ago.CursX - ago.XScrollOffset, cy, actualChannelHeight, xScrollOffsetForDraw, songChannel, channelCount, lineHeight, chas);
                    }
                }
            }

            /// <summary>
            /// The match ignores case. It is false when there is no start channel or its format is
            /// null, because the null-conditional gives null and a string never equals null.
            /// </summary>
            internal Boolean CheckAutomationEditMode(NGPackStorage.ChannelTypeModel x)
            {
                return x.Name.ToLower() == AutomationSelectStartChannel?.ChannelFormat?.ToLower();
            }
    }
}
