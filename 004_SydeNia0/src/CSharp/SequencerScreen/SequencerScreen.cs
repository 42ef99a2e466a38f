/*
 * Draws the per-cell contents of the sequencer grid and builds the effector menu for the channel
 * under the cursor. doSlices walks every visible channel and column and draws several layers for
 * each cell: selection and cursor highlights, the loop's waveform or visualizer image, quarter
 * bands and borders, timed red and green flash bars, and TriggerFX boxes. It reads shared screen
 * state: scroll offsets, cursor, selection, Mode, and the mrdc/mrcc timestamps. doSlices issues
 * SpriteBatch draws without calling Begin or End, so it must run inside an active batch.
 * LaneEffectors opens a ContextWindow that lists the channel's effectors, toggles their automation
 * lanes and adds new effectors.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Solids.ScreenManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MoreLinq;
using selbevex.AudioEngine.Effects.Effectors;
using selbevex.AudioEngine.Effects.InPlaceEffects;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen, IScreen
    {
        /// <summary>
        /// The explicit numbers fix each mode's integer value, so a stored or cast number maps to
        /// the same mode.
        /// </summary>
        public enum VizDisplayMode
        {
            CircurlarFFT = 0,
            Animated = 1,
            FFTMirror = 2,
            WaveFormMirror = 3
        }

        public enum AutomationEditMode
        {
            Volume,
            Red,
            Blue,
            Echo
        }

        /// <summary>
        /// Draws one layer after another for each visible cell, so later draws in the loop sit on
        /// top of earlier ones. Rows come from the channel index within the vertical scroll window.
        /// Columns run from xScrollOffsetForDraw across numberOfVisibleColumns + 2 columns. The two
        /// extra columns cover cells that are only partly scrolled into view at the right edge.
        /// </summary>
        private void doSlices()
        {
            // Copies the fields into locals and aliases this as abr, so the lambda below reads one
            // snapshot of these layout values for every channel in this pass.
            SelbevexCoreGame game = this.game;
            SequencerScreen abr = this;
            float actualChannelHeight = this.actualChannelHeight;
            int xScrollOffsetForDraw = this.xScrollOffsetForDraw;
            float chas = this.chas;
            float actualSliceWidth = this.actualSliceWidth;
            int lineHeight = this.lineHeight;
            game.MasterSong.OrderedChannels.ForEach((songChannel, channelCount) =>
            {
                // Only channels inside the vertical window are drawn. For example, YScrollOffset 3
                // with 5 visible channels draws indices 3 to 7.
                if (channelCount >= abr.YScrollOffset && channelCount < abr.YScrollOffset + abr.NumberOfVisibleChannels)
                {
                    // Master is the default format. First throws if no channel type is named
                    // Master, even when the channel names its own format.
                    NGPackStorage.ChannelTypeModel channelFormat = game.NGPackStorage.ChannelTypes.First((NGPackStorage.ChannelTypeModel x) => x.Name == "Master");
                    if (songChannel.ChannelFormat != null)
                    {
                        // The name match ignores case. If no type matches, the result is null and
                        // the whole channel is skipped below; it does not fall back to Master.
                        channelFormat = game.NGPackStorage.ChannelTypes.FirstOrDefault((NGPackStorage.ChannelTypeModel x) => x.Name.ToLower() == songChannel.ChannelFormat.ToLower());
                    }
                    if (channelFormat != null)
                    {
                        // Row top is headerSize plus the row's screen index times (channel height
                        // + gap). For example, headerSize 40, height 60, gap 4, channel 5 at
                        // offset 3 gives 40 + 120 + 8 = 168.
                        float num37 = abr.headerSize + actualChannelHeight * (float)(channelCount - abr.YScrollOffset)
                            + abr.channelGap * (channelCount - abr.YScrollOffset);
                        // m counts screen slots from zero while num35 is the song column. Keeping
                        // them separate lets a negative song column leave its slot empty instead
                        // of shifting later columns left.
                        for (int m = 0, num35 = xScrollOffsetForDraw; num35 < xScrollOffsetForDraw + abr.numberOfVisibleColumns + 2; num35++)
                        {
                            // Negative columns appear when scrolled before the song start. They
                            // draw nothing, but m is still advanced at the end of the loop body.
                            if (num35 >= 0)
                            {
                                int cursXsearch = num35;
                                if (abr.Mode == SequencerMode.PlayBack)
                                {
                                    // During playback the column wraps so the grid keeps showing
                                    // the song as it loops. For example, SongLength 16 turns
                                    // column 18 into 2. A SongLength of zero would throw
                                    // DivideByZeroException here.
                                    cursXsearch %= game.MasterSong.SongLength;
                                }
                                Color color = channelFormat.Color;
                                // Only X is used. It is the slot's left edge, shifted left by the
                                // sub-column pixel scroll in scrollOffset.
                                Vector2 vector = new Vector2(chas + m * actualSliceWidth - abr.scrollOffset, 10f);
                                Rectangle rectangle = new Rectangle((int)vector.X, (int)num37, (int)actualSliceWidth, (int)actualChannelHeight);

                                // A 2-pixel strip lineHeight pixels below the row top. It is drawn
                                // in the channel color only when a loop is present.
                                Rectangle rectangle2 = new Rectangle((int)vector.X, (int)(num37 + lineHeight), (int)actualSliceWidth, 2);
                                // Selection bounds are inclusive on both axes. The cursor cell is
                                // cyan inside the selection and faint white outside it. Other
                                // selected cells are blue.
                                if (abr.Mode == SequencerMode.LoopEditor)
                                {
                                    if (
                                        (cursXsearch >= abr.SelectStart.X && cursXsearch <= abr.SelectEnd.X && channelCount >= abr.SelectStart.Y && channelCount <= abr.SelectEnd.Y)
                                        )
                                    {
                                        
                                        Color highlightColor = Color.Blue;
                                        if (cursXsearch == abr.CursX && channelCount == abr.CursY)
                                        {
                                            highlightColor = Color.Cyan;
                                        }
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(
                                            game.pixel,
                                            rectangle,
                                            highlightColor * 0.6f);

                                    }
                                    else
                                    {
                                        if (cursXsearch == abr.CursX && channelCount == abr.CursY)
                                        {
                                            Solids.SpriteBatchManager.SpriteBatch.Draw(
                                                game.pixel,
                                                rectangle,
                                                Color.White * 0.25f);
                                        }
                                    }
                                }

                                var block = game.MasterSong.SafeGetBlock(cursXsearch, songChannel);
                                // A null block fails the first test through the null-conditional.
                                // A cell is drawn as a loop only when both Pack and Loop are set.
                                if (block?.Pack.HasValue == true && block.Loop.HasValue)
                                {
                                    // The pack is looked up only among the channel format's packs.
                                    // If the pack or its loop is not found there, the cell gets no
                                    // loop content at all.
                                    NGPackStorage.NGPackModel nGPackModel =
                                            channelFormat.Packs.FirstOrDefault((NGPackStorage.NGPackModel x) => { return x.PackId == block?.Pack; }
                                            );
                                    NGPackStorage.NGLoopModel nGLoopModel3 = nGPackModel?.Loops.FirstOrDefault((NGPackStorage.NGLoopModel x) => { return x.Id == block?.Loop; });
                                    if (nGLoopModel3 != null)
                                    {
                                        // num74 scales the background fill and num75 is the
                                        // waveform opacity passed to DrawWaveForm. Normal values
                                        // are 1 and 0.8.
                                        float num74 = 1f;
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rectangle2, color * 0.5f);
                                        float num75 = 0.8f;
                                        // A channel is dimmed when it is muted, or when any
                                        // channel is soloed and this one is not.
                                        if (songChannel.IsMuted
                                            || (game.MasterSong.Channels.Any((SongData.Channel x) => x.IsSolo) && !songChannel.IsSolo)
                                            )
                                        {
                                            num75 = 0.15f;
                                            num74 = 0.2f;
                                        }
                                        // Cursor, selection and playback each force full waveform
                                        // opacity. They leave num74 alone, so a dimmed channel
                                        // keeps its faded background.
                                        if (cursXsearch == abr.CursX && channelCount == abr.CursY)
                                        {
                                            num75 = 1f;
                                        }
                                        if ((cursXsearch >= abr.SelectStart.X && cursXsearch <= abr.SelectEnd.X && channelCount >= abr.SelectStart.Y && channelCount <= abr.SelectEnd.Y)
                                            )
                                        {
                                            num75 = 1f;
                                        }
                                        if (abr.Mode == SequencerMode.PlayBack)
                                        {
                                            num75 = 1f;
                                        }
                                        // With MonoWaveform on, the background fill is dark grey
                                        // instead of the channel color. The mute dimming still
                                        // applies through num74.
                                        if (
                                            game.UserSettings.MonoWaveform
                                            )
                                        {
                                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rectangle, Color.DarkGray * 0.2f * num74);

                                        } else
                                        {
                                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rectangle, color * 0.2f * num74);
                                        }
                                        // Loop artwork is skipped while an InsertLoopScreen is
                                        // open. Fills, borders and overlays are still drawn.
                                        if (ScreenManager.GetScreenOfType<InsertLoopScreen>() == null)
                                        {

                                            // Master cells show images instead of a waveform. The
                                            // background is indexed by the loop Id and the overlay
                                            // by the block's slice, so both tables need entries
                                            // for those keys.
                                            if (channelFormat.Name == "Master")
                                            {
                                                Solids.SpriteBatchManager.SpriteBatch.Draw(Solids.VizBgs[nGLoopModel3.Id], rectangle, Color.White);
                                                Solids.SpriteBatchManager.SpriteBatch.Draw(abr.assets.VizTypes[block.Slice], rectangle, Color.White);
                                            }
                                            else
                                            {
                                                abr.DrawWaveForm(rectangle, nGLoopModel3, block.Slice, color, num75);
                                            }
                                        }
                                        ExtendSpriteBatch.DrawLine(
                                            Solids.SpriteBatchManager.SpriteBatch,
                                            new Vector2(rectangle.X, rectangle.Y),
                                            new Vector2(rectangle.X, rectangle.Y + rectangle.Height),
                                            Color.White * 0.2f);

                                        // Shades the second and fourth quarter of the cell very
                                        // faintly, giving alternating bands across the slice.
                                        Solids.SpriteBatchManager.SpriteBatch.Draw(
                                            game.pixel,
                                            new Rectangle((int)(rectangle.X + actualSliceWidth / 4f * 1f), rectangle.Y, (int)(actualSliceWidth / 4f), rectangle.Height),
                                            Color.White * 0.02f);

                                        Solids.SpriteBatchManager.SpriteBatch.Draw(
                                            game.pixel,
                                            new Rectangle((int)(rectangle.X + actualSliceWidth / 4f * 3f), rectangle.Y, (int)(actualSliceWidth / 4f), rectangle.Height),
                                            Color.White * 0.02f);

                                        ExtendSpriteBatch.DrawLine(
                                            Solids.SpriteBatchManager.SpriteBatch,
                                            new Vector2(rectangle.X + rectangle.Width, rectangle.Y),
                                            new Vector2(rectangle.X + rectangle.Width, rectangle.Y + rectangle.Height),
                                            Color.White * 0.2f);

                                        if (game.UserSettings.ShowSliceNumbers == true)
                                        {
                                            // Slice numbers are stored from zero and shown from
                                            // one. They sit near the top-right corner at 0.7
                                            // scale.
                                            Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                                            game.Assets.esfont,
                                                            "" + ((block.Slice + 1))
                                                            , new Vector2(rectangle.Right - 16, rectangle.Y + 2), Color.White * 0.7f, 0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1f);
                                        }

                                        // The two DateTime extremes act as "no timestamp", so the
                                        // flash shows only after mrdc is set to a real time. The
                                        // red bar's width grows with elapsed time over a 200 ms
                                        // span. For example, 100 ms gives pct 0.5, so the bar
                                        // covers half the cell.
                                        if (cursXsearch == abr.CursX && channelCount == abr.CursY && abr.mrdc > DateTime.MinValue && abr.mrdc < DateTime.MaxValue)
                                        {
                                            var ms = (int)(DateTime.Now - abr.mrdc).TotalMilliseconds;
                                            var pct = ms/200f;

                                            Solids.SpriteBatchManager.SpriteBatch.Draw(
                                                game.pixel, 
                                                new Rectangle(rectangle.X, rectangle.Y, (int)(rectangle.Width * pct), rectangle.Height),
                                                Color.Red * 0.5f);
                                        }
                                    }
                                }

                                // This green flash covers a region as wide as the selection,
                                // anchored at the cursor column, on the selection's rows. For
                                // example, selection X 4..6 with the cursor at 10 marks columns 10
                                // to 12. It is drawn even on empty cells.
                                if (cursXsearch >= abr.CursX && cursXsearch <= (int)(abr.CursX + abr.SelectEnd.X - abr.SelectStart.X)
                                    && channelCount >= abr.SelectStart.Y && channelCount <= (int)abr.SelectEnd.Y)
                                {
                                    if (abr.mrcc > DateTime.MinValue && abr.mrcc < DateTime.MaxValue)
                                    {
                                        var ms = (int)(DateTime.Now - abr.mrcc).TotalMilliseconds;
                                        var pct = ms / 200f;

                                        Solids.SpriteBatchManager.SpriteBatch.Draw(
                                            game.pixel,
                                            new Rectangle(rectangle.X, rectangle.Y, (int)(rectangle.Width * pct), rectangle.Height),
                                            Color.Green * 0.5f);
                                    }
                                }

                                //Draw the TrigFX boxes here
                                if ((abr.Mode == SequencerMode.TriggerFxEditor || (abr.Mode == SequencerMode.PlayBack && game.UserSettings.ShowTFXDuringPlayback == true)) && block != null)
                                {

                                    // The cell is split into four equal quarters, one per entry of
                                    // block.SliceModel. That model must hold at least four
                                    // entries.
                                    var cellWidth = (int)(rectangle.Width * 0.25f);

                                        for (int bN = 0; bN < 4; bN++)
                                        {
                                            var slice = block.SliceModel[bN];

                                            if (slice.TriggerFx.Count > 0)
                                            {
                                                var xx = rectangle.X + (bN * cellWidth);
                                                // Integer division splits the cell height evenly
                                                // among the quarter's effects. For example, 60 px
                                                // with 3 effects gives 20 px each. Any remainder
                                                // pixels stay empty at the bottom.
                                                var fxHeight = rectangle.Height / slice.TriggerFx.Count;
                                                var yOffset = 0;
                                                var tfxCount = 0;

                                                foreach (var tfx in slice.TriggerFx)
                                                {
                                                    Rectangle tfxRect = new Rectangle(xx, yOffset + rectangle.Y, cellWidth, fxHeight);
                                                    // Green is the color for any category not matched
                                                    // below. Later matches overwrite earlier ones.
                                                    Color fxC = new Color(25, 229, 36);

                                                    if (game.TriggerFXManager.EffectsLib[tfx.Id].Category == TriggerFX.TriggerFXCategory.Pitch)
                                                        fxC = new Color(229,220,25);    //e5dc19

                                                    if (game.TriggerFXManager.EffectsLib[tfx.Id].Category == TriggerFX.TriggerFXCategory.Slice)
                                                        fxC = new Color(255, 0, 0);     //ff0000

                                                    if (game.TriggerFXManager.EffectsLib[tfx.Id].Category == TriggerFX.TriggerFXCategory.Time)
                                                        fxC = new Color(86, 168, 255);

                                                    if (game.TriggerFXManager.EffectsLib[tfx.Id].Category == TriggerFX.TriggerFXCategory.InPlace)
                                                        fxC = new Color(255, 0, 225);

                                                    var playbackTreatment = false;

                                                    // In playback the color is dimmed and the black
                                                    // backing is not drawn, so the loop artwork stays
                                                    // visible beneath the boxes.
                                                    if (abr.Mode == SequencerMode.PlayBack && game.UserSettings.ShowTFXDuringPlayback == true)
                                                    {
                                                        playbackTreatment = true;
                                                        fxC *= 0.75f;
                                                    }

                                                    if(!playbackTreatment)
                                                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tfxRect, Color.Black * 0.75f);

                                                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tfxRect, fxC * 0.5f);

                                                    // Two outlines, one inset by a pixel at full color
                                                    // and one on the edge at 75%, give a double border.
                                                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(tfxRect.X + 1, tfxRect.Y + 1, tfxRect.Width - 2, tfxRect.Height - 2), fxC);
                                                    ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, tfxRect, fxC * 0.75f);

                                                    // In-place effects are labelled by the short code of
                                                    // the in-place effect whose index is tfx.Param.
                                                    // Other effects show their own TLA.
                                                    if (game.TriggerFXManager.EffectsLib[tfx.Id].Category != TriggerFX.TriggerFXCategory.InPlace)
                                                    {

                                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                                            game.Assets.esfont,
                                                            game.TriggerFXManager.EffectsLib[tfx.Id].TLA,
                                                            new Vector2(tfxRect.X + 4, tfxRect.Y + 5), fxC, 0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1f);
                                                    }
                                                    else
                                                    {

                                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                                            game.Assets.esfont,
                                                            InPlaceEffectManager.EffectsLibrary[tfx.Param].GetShortCode(),
                                                            new Vector2(tfxRect.X + 4, tfxRect.Y + 5), fxC, 0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1f);

                                                    }

                                                    // The second label line sits at Y+20 and is drawn
                                                    // only when the box is taller than 35 px.
                                                    if (tfxRect.Height > 35)
                                                    {

                                                        string paramValue = String.Empty;

                                                        if (game.TriggerFXManager.EffectsLib[tfx.Id].SupportsParams == true && game.TriggerFXManager.EffectsLib[tfx.Id].Category != TriggerFX.TriggerFXCategory.InPlace)
                                                        {
                                                            // Positive values get an explicit sign. For example,
                                                            // 3 becomes "+3" and -2 stays "-2".
                                                            paramValue = tfx.Param.ToString();
                                                            if (!paramValue.StartsWith("-"))
                                                            {
                                                                paramValue = "+" + paramValue;
                                                            }

                                                            // For TNDN the value is rebuilt with a leading
                                                            // minus. For example, 3 is shown as "-3".
                                                            if (game.TriggerFXManager.EffectsLib[tfx.Id].TLA == "TNDN")
                                                                paramValue = "-" + tfx.Param.ToString();

                                                        } else
                                                        {
                                                            // Effects without parameters, and in-place effects,
                                                            // show the second fixed label line instead of a
                                                            // value.
                                                            paramValue = game.TriggerFXManager.EffectsLib[tfx.Id].TLALine2;
                                                        }

                                                        Solids.SpriteBatchManager.SpriteBatch.DrawString(
                                                                game.Assets.esfont,
                                                                paramValue,
                                                                new Vector2(tfxRect.X + 4, tfxRect.Y + 20), fxC, 0f, Vector2.Zero, 0.7f, SpriteEffects.None, 1f);
                                                    }

                                                    // In the cursor's quarter, every effect except the
                                                    // one at TriggerFxYCursor is darkened, so the chosen
                                                    // effect stands out.
                                                    if (abr.CursX == cursXsearch && abr.CursY == channelCount && abr.cursXSubPos == bN && abr.TriggerFxYCursor != tfxCount)
                                                    {
                                                        Solids.SpriteBatchManager.SpriteBatch.Draw(
                                                            game.pixel, 
                                                            tfxRect,
                                                            Color.Black * 0.75f);
                                                    }
                                                    yOffset += fxHeight;
                                                    tfxCount++;
                                                }


                                            }
                                        }
                                }
                            }

                            // Advanced for every column, including negative ones, so screen slots
                            // stay aligned with the scroll position.
                            m++;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Acts on the channel at the cursor row. An empty Effectors collection is created first so
        /// the menu builder can enumerate it.
        /// </summary>
        [ContextActionAttribute(MenuName = "Effectors ->", Name = "Effectors", Order = 401)]
        public void LaneEffectors(object params_)
        {
            var channel = (game.MasterSong.OrderedChannels[CursY]);
            if (channel.Effectors == null)
            {
                channel.Effectors = new ObservableCollection<SongData.SerializableEffectorShim>();
            }

            var existingEffectors = channel.Effectors;
            List<ContextMenu.ContextMenuModel.MenuItem> menuItems = null;
            ContextWindow effectorScreen = null;

            // Rebuilds the whole item list from the channel's current state each time it runs.
            // Each effector gets a header item, then one checkbox item per parameter. After those
            // comes an add section for effectors not yet on the channel.
            List<ContextMenu.ContextMenuModel.MenuItem> BuildMenuItems()
            {
                var items = new List<ContextMenu.ContextMenuModel.MenuItem>();

                foreach (var efx in existingEffectors)
                {
                    items.Add(new ContextMenu.ContextMenuModel.MenuItem() { Text = efx.EffectorName });

                    var paramNumber = 0;
                    // paramNumber follows the order of GetParams. That order must match the
                    // EffectorParam numbering of the channel's automation lanes.
                    foreach (var param in EffectorManager.GetEffector(efx.EffectorName).GetParams())
                    {
                        // First throws if a parameter has no matching lane. The add action below
                        // calls SyncEffectorLanes before rebuilding the menu. lane is declared
                        // inside the loop, so each checkbox closure toggles its own lane.
                        var lane = channel.AutomationLanes.First(x => x.Effector == efx.EffectorName && x.EffectorParam == paramNumber);

                        items.Add(new ContextMenu.ContextMenuModel.MenuItem() { Text = "   " + param.Name, GetCheckBox = () => (lane.IsVisible == true), Action = () => { lane.IsVisible = !lane.IsVisible; } });

                        paramNumber++;
                    }
                }

                // The add section appears only while some known effector is not yet on the
                // channel. A blank item separates it from the list above when that list is not
                // empty.
                if (existingEffectors.Count < EffectorManager.Effectors.Count)
                {
                    if (items.Count > 0)
                    {
                        items.Add(new ContextMenu.ContextMenuModel.MenuItem() { Text = "" });
                    }
                    // Existing effectors are matched to EffectorManager entries by name key, so
                    // each effector can be added to a channel at most once through this menu.
                    items.AddRange(EffectorManager.Effectors.Where(x => existingEffectors.All(p => p.EffectorName != x.Key)).Select(efx => new ContextMenu.ContextMenuModel.MenuItem() { Text = "+ add " + efx.Key, Action = () =>{
                        // The action runs later, when the item is chosen, so it checks Effectors
                        // for null again instead of relying on the earlier check.
                        if(channel.Effectors == null)
                        {
                            channel.Effectors = new ObservableCollection<SongData.SerializableEffectorShim>();
                        }

                        channel.Effectors.Add(new SongData.SerializableEffectorShim()
                        {
                            EffectorName = efx.Key
                        });

                        // Lanes must exist before BuildMenuItems runs, because it looks up a lane
                        // for every parameter with First.
                        channel.SyncEffectorLanes();

                        menuItems = BuildMenuItems();

                        // effectorScreen is assigned when the window is constructed below. This
                        // action only runs when an item is chosen, so it reads the assigned
                        // window. The new tab's factory calls BuildMenuItems again, so it also
                        // lists the effector just added.
                        effectorScreen.PushNewTabs(
                                                new ContextMenu.ContextMenuModel()
                                                {
                                                    ContextMenuItems = menuItems
                                                }, new List<ContextWindow.GetNewMenuModel>()
                                                {
                                                    new ContextWindow.GetNewMenuModel(() => new ContextMenu.ContextMenuModel()
                                                    {
                                                        ContextMenuItems = BuildMenuItems(),
                                                        TabTitle = "Manage Effectors"
                                                    })

                                                });

                    } }).ToList());
                }

                return items;
            }

            // The model is supplied through a delegate that calls BuildMenuItems each time it
            // runs. Each time the window asks for its model, it gets the channel's effectors and
            // lanes as they are then.
            effectorScreen = new ContextWindow(game, new ContextWindow.GetContextMenuModel(() => new ContextMenu.ContextMenuModel()
            {
                ContextMenuItems = BuildMenuItems(),
                TabTitle = "Manage Effectors"
            }));
        }
    }
}
