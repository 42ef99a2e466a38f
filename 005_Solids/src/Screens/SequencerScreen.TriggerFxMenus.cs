/*
 * Builds the sequencer's trigger-effect context menus and carries out the area edits they offer.
 * GetTriggerFxMenuItems assembles the top-level list: copy, paste, clear, fill and remove actions,
 * plus pitch, time, segment, volume and dynamic entries that open submenus beside the clicked
 * item. The effect submenus end in SetFXAtCurrentPosition, and the pitch submenu ends in
 * InsertPitch or InsertPitchNative. Area edits walk the rectangle between AutomationSelectStart
 * and AutomationSelectEnd: lanes are inclusive, and quarter-step columns exclude the end column.
 * Each column is mapped to the slice at column % 4 of the block covering it. Copy fills
 * TriggerFxCopyBuffer, which paste later reads back at the cursor, and clear, fill and paste each
 * finish with StoreUndo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selbevex.AudioEngine;
using selbevex.AudioEngine.Effects.InPlaceEffects;
using selbevex.Helpers;
using SelbevexAutomationLane = selbevex.SongData.Channel.AutomationLane;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MoreLinq;
using Newtonsoft.Json;
using OggVorbisEncoder;
using QRCoder;
using static selbevex.SongData;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vector2 = Microsoft.Xna.Framework.Vector2;
namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Plain holder for the rectangles of one channel header's controls, with no behaviour of
        /// its own.
        /// </summary>
        public class ChannelHeaderRectangles
        {
            public Rectangle MuteRectangle;
            public Rectangle SoloRectangle;
            public Rectangle BlueRectangle;
            public Rectangle RedRectangle;
            public Rectangle VolumeRectangle;
            public Rectangle CloseRectangle;
            public Rectangle GrabBar;
        }
        /// <summary>
        /// Static, so one flag is shared by every SequencerScreen instance rather than held per
        /// screen.
        /// </summary>
        public static bool IsSmartBouncing = false;
        /// <summary>
        /// Plain property bag of song details; UserId is nullable, so it may be absent.
        /// </summary>
        public class RenderData
        {
            public string SongName { get; set; }
            public string Author { get; set; }
            public int BPM { get; set; }
            public Guid? UserId { get; set; }
        }
        /// <summary>
        /// Grid position in a lane (Y) and a step (X), where Xsub is the quarter within that step;
        /// area edits address columns through VirtualizedX.
        /// </summary>
        public class AutomationPackedPosition
        {
            public int X;
            public int Y;
            public int Xsub;

            /// <summary>
            /// Packs step and quarter into one column count: X=3, Xsub=2 gives 3*4+2 = 14, and
            /// setting 14 splits back to X=3 (floor of 3.5) and Xsub=2 (14 % 4).
            /// </summary>
            public int VirtualizedX
            {
                get => X * 4 + Xsub;
                set
                {
                    X = (int)Math.Floor(value / 4d);
                    Xsub = value % 4;
                }
            }

            public AutomationPackedPosition(int x, int y, int xsub)
            {
                X = x;
                Y = y;
                Xsub = xsub;
            }

            /// <summary>
            /// Goes through the VirtualizedX setter, so a single column count such as 9 becomes
            /// X=2, Xsub=1.
            /// </summary>
            public AutomationPackedPosition(int vx, int y)
            {
                VirtualizedX = vx;
                Y = y;
            }
        }

        /// <summary>
        /// Lists every Slice-category effect from the game's TriggerFX library, sorted by TLA and
        /// then TLALine2, each applying its effect index with parameter 0.
        /// </summary>
        private void OpenTriggerFxSliceMenu(SelbevexCoreGame game, Rectangle ppos)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            var fxs = game.TriggerFXManager.EffectsLib.Where(x => x.Value.Category == TriggerFX.TriggerFXCategory.Slice)
                          .OrderBy(x => x.Value.TLA).ThenBy(x => x.Value.TLALine2);
            foreach (KeyValuePair<int, TriggerFX.Manager.TriggerFXInstance> keyValue in fxs)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = keyValue.Value.FullName.Replace("point", "."),
                    Action = () => SetFXAtCurrentPosition(game, keyValue.Value.Index, 0),
                    CloseOnAction = true,
                });
            }
            // The submenu opens at the top-right corner of ppos, the rectangle of the parent menu
            // item, so it appears beside that item.
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = VectorHelpers.TopRight(ppos),
				ContextMenuItems = menuItems
			});
			ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Lists Volume-category effects in TLA/TLALine2 order; effects that accept parameters get
        /// four entries, while the rest get one entry with parameter 0.
        /// </summary>
        private void OpenTriggerFxVolumeMenu(SelbevexCoreGame game, Rectangle ppos)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            var fxs = game.TriggerFXManager.EffectsLib.Where(x => x.Value.Category == TriggerFX.TriggerFXCategory.Volume)
                          .OrderBy(x => x.Value.TLA).ThenBy(x => x.Value.TLALine2);
            foreach (KeyValuePair<int, TriggerFX.Manager.TriggerFXInstance> keyValue in fxs)
            {
                if (keyValue.Value.SupportsParams)
                {
                    // Makes entries "x1" through "x4", each passing its multiplier as the effect
                    // parameter.
                    for (int k = 1; k <= 4; k++)
                    {
                        // Copies the loop counter because a C# for-loop variable is shared by all
                        // the lambdas; capturing k directly would make every entry pass 5, its
                        // value after the loop.
                        var t = k;
                        menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                        {
                            Text = keyValue.Value.FullName + " x" + t,
                            Action = () => SetFXAtCurrentPosition(game, keyValue.Value.Index, t),
                            CloseOnAction = true,
                        });
                    }
                }
                else
                {
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = keyValue.Value.FullName,
                        Action = () => SetFXAtCurrentPosition(game, keyValue.Value.Index, 0),
                        CloseOnAction = true,
                    });
                }
            }
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = VectorHelpers.TopRight(ppos),
				ContextMenuItems = menuItems
			});
			ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Same as the segment menu but for Time-category effects, and without the label rewrite;
        /// every entry passes parameter 0.
        /// </summary>
        private void OpenTriggerFxTimeMenu(SelbevexCoreGame game, Rectangle ppos)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            var fxs = game.TriggerFXManager.EffectsLib.Where(x => x.Value.Category == TriggerFX.TriggerFXCategory.Time)
                          .OrderBy(x => x.Value.TLA).ThenBy(x => x.Value.TLALine2);
            foreach (KeyValuePair<int, TriggerFX.Manager.TriggerFXInstance> keyValue in fxs)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = keyValue.Value.FullName,
                    Action = () => SetFXAtCurrentPosition(game, keyValue.Value.Index, 0)
                    ,
                    CloseOnAction = true,
                });
            }
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = VectorHelpers.TopRight(ppos),
				ContextMenuItems = menuItems
			});
			ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Lists every entry of InPlaceEffectManager.EffectsLibrary in the library's own order,
        /// with no category filter or sorting.
        /// </summary>
        private void OpenTriggerFxInPlaceMenu(SelbevexCoreGame game, Rectangle ppos)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            foreach (KeyValuePair<int, IInPlaceEffect> keyValue in InPlaceEffectManager.EffectsLibrary)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = keyValue.Value.GetName(),
                    Action = () => SetFXAtCurrentPosition(game, 80, keyValue.Key),
                    CloseOnAction = true,
                });
            }
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = VectorHelpers.TopRight(ppos),
				ContextMenuItems = menuItems
			});
			ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Builds the pitch submenu: an optional "Native Pitch" entry, followed by 48 fixed
        /// semitone entries.
        /// </summary>
        private void OpenTriggerFxPitchMenu(SelbevexCoreGame game, Rectangle ppos, BlockData block)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // The native entry needs a block under the cursor and a cursor lane above 0, so it is
            // never offered on lane 0.
            if (CursY > 0 && block != null)
            {
                // Resolves the loop in three steps. The channel type is matched case-insensitively
                // to the lane's ChannelFormat, then the pack is found by block.Pack, then the loop
                // by block.Loop. Any step that finds nothing leaves loop null and drops the entry.
                var channelType = game.NGPackStorage.ChannelTypes.FirstOrDefault(x =>
                    x.Name.ToLower() == game.MasterSong.OrderedChannels[CursY].ChannelFormat.ToLower());
                var pack = channelType?.Packs.FirstOrDefault(x =>
                    x.PackId == block.Pack);
                var loop = pack?.Loops.FirstOrDefault(x => x.Id == block.Loop);
                if (loop != null)
                {
                    // Captured in a local so the action uses the BPM read when the menu was built.
                    var native = loop.NativeBPM;
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Native Pitch",
                        Action = () => InsertPitchNative(game, native),
                        CloseOnAction = true,
                    });
                }
            }

            // Runs from -24 to +24 and skips 0, giving entries such as "Pitch -3" and "Pitch +5".
            for (var i = -24; i <= 24; i++)
            {
                if (i == 0) continue;
                var t = "Pitch " + i;
                if (i > 0)
                {
                    t = "Pitch +" + i;
                }
                // Per-iteration copy so each lambda passes its own semitone value rather than the
                // shared loop variable.
                var u = i;
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = t,
                    Action = () => InsertPitch(game, u),
                    CloseOnAction = true,
                });
            }
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = VectorHelpers.TopRight(ppos),
				ContextMenuItems = menuItems
			});
			ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Opens the top-level trigger-effect menu beside ppos, using the item list from
        /// GetTriggerFxMenuItems.
        /// </summary>
        private void OpenFxTypeMenu(SelbevexCoreGame game, Rectangle ppos)
        {
            var cblock = game.MasterSong.SafeGetBlock(CursX, currentChannel);
            SliceModel slice = null;
            if (cblock != null)
            {
                slice = cblock.SliceModel[cursXSubPos];
            }
            var menuItems = GetTriggerFxMenuItems(game);
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = VectorHelpers.TopRight(ppos),
				ContextMenuItems = menuItems
			});

			if (menuItems.Count > 0) ScreenManager.AddScreen(menu);
        }
        /// <summary>
        /// Returns ten items in a fixed order. Inapplicable actions stay listed but have Enabled
        /// set false. The state is read when the list is built, so it reflects the cursor and
        /// selection at that moment.
        /// </summary>
        public List<ContextMenu.ContextMenuModel.MenuItem> GetTriggerFxMenuItems(SelbevexCoreGame game)
        {
            // Looks up the block at the cursor step and lane, then the quarter slice at
            // cursXSubPos, which the Fill and Remove entries depend on.
            var cblock = game.MasterSong.SafeGetBlock(CursX, currentChannel);
            SliceModel slice = null;
            if (cblock != null)
            {
                slice = cblock.SliceModel[cursXSubPos];
            }
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // Copy and Clear need a selection, which is signalled by xAutomationSelectStart being
            // set.
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = xAutomationSelectStart != null,
                Text = "Copy TriggerFX",
                Action = () => CopyTriggerFXArea(game),
                CloseOnAction = true,
            });
            // Paste is enabled only when an earlier copy has filled TriggerFxCopyBuffer.
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = TriggerFxCopyBuffer != null,
                Text = "Paste TriggerFX",
                Action = () => PasteTriggerFXArea(game),
                CloseOnAction = true,
            });
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = xAutomationSelectStart != null,
                Text = "Clear TriggerFX",
                Action = () => ClearTriggerFXInArea(game),
                CloseOnAction = true,
            });
            // Fill spreads the cursor slice's own effect list over the selected area, so it needs
            // that list to be non-empty.
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Enabled = slice?.TriggerFx != null && slice.TriggerFx.Count > 0,
                Text = "Fill TriggerFX",
                Action = () => ExpandTriggerFXInArea(game, slice.TriggerFx),
                CloseOnAction = true,
            });
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
			{
				Enabled = slice?.TriggerFx != null && slice.TriggerFx.Count > 0,
				Text = "Remove",
				Action = () => RemoveFXAtCurrentPosition(game),
				CloseOnAction = true
			});
            // The submenu entries use ActionWithPosition, which receives the item's rectangle for
            // placing the submenu. Pitch also gets cblock, which may be null; in that case the
            // native-pitch entry is left out.
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Pitch",
                ActionWithPosition = (r) => OpenTriggerFxPitchMenu(game, r, cblock),
                GoesToFurtherMenu = true
            });
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Time",
                ActionWithPosition = (r) => OpenTriggerFxTimeMenu(game, r),
                GoesToFurtherMenu = true
            });
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Segment",
                ActionWithPosition = (r) => OpenTriggerFxSliceMenu(game, r),
                GoesToFurtherMenu = true
            });
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Volume",
                ActionWithPosition = (r) => OpenTriggerFxVolumeMenu(game, r),
                GoesToFurtherMenu = true
            });
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Dynamic",
                ActionWithPosition = (r) => OpenTriggerFxInPlaceMenu(game, r),
                GoesToFurtherMenu = true
            });
            return menuItems;
        }
        /// <summary>
        /// Gamepad version of the top-level menu. It omits inapplicable actions instead of
        /// disabling them, offers no effect submenus, and opens at the given menuPos.
        /// </summary>
        private void OpenFxGamepadMenu(SelbevexCoreGame game, StateAwareInputState inputState, Vector2 menuPos)
        {
            var cblock = game.MasterSong.SafeGetBlock(CursX, currentChannel);
            SliceModel slice = null;
            if (cblock != null)
            {
                slice = cblock.SliceModel[cursXSubPos];
            }
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // The null-conditional chain makes the comparison false when the slice or its list is
            // missing, so Remove is offered only when the slice has effects.
            if (slice?.TriggerFx?.Count > 0)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Remove",
                    Action = () => RemoveFXAtCurrentPosition(game),
                    CloseOnAction = true
                });
            }
            // Clear, Fill and Copy all act on the selection, so they appear only when one exists;
            // Fill also needs effects at the cursor slice.
            if (xAutomationSelectStart != null)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Clear TriggerFX",
                    Action = () => ClearTriggerFXInArea(game),
                    CloseOnAction = true
                });
                if (slice?.TriggerFx != null && slice.TriggerFx.Count > 0)
                {
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Fill TriggerFX",
                        Action = () => ExpandTriggerFXInArea(game, slice.TriggerFx),
                        CloseOnAction = true
                    });
                }
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Copy TriggerFX",
                    Action = () => CopyTriggerFXArea(game),
                    CloseOnAction = true
                });
            }
            if (TriggerFxCopyBuffer != null)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Paste TriggerFX",
                    Action = () => PasteTriggerFXArea(game),
                    CloseOnAction = true
                });
            }
            var menu = new ContextMenu(assets, new ContextMenu.ContextMenuModel
			{
				Position = menuPos,
				ContextMenuItems = menuItems
			});
			ScreenManager.AddScreen(menu);
        }

        /// <summary>
        /// Empties the effect list of every slice in the selected area. Columns without a block are
        /// skipped. For example, start X=2/Xsub=1 (column 9) to end X=3/Xsub=0 (column 12) clears
        /// columns 9, 10 and 11 in each lane.
        /// </summary>
        private void ClearTriggerFXInArea(SelbevexCoreGame game)
        {
            // Lane bounds are inclusive, but the column loop stops before the end column.
            for (int i = AutomationSelectStart.Y; i <= AutomationSelectEnd.Y; i++)
            {
                for (int j = AutomationSelectStart.VirtualizedX; j < AutomationSelectEnd.VirtualizedX; j++)
                {
                    var channel = game.MasterSong.LaneHolders[i].Channel;
                    var block = game.MasterSong.SafeGetBlockVirtualizedX(j, channel);
                    if (block != null)
                    {
                        // The column count modulo 4 selects the quarter slice within the block
                        // that covers that column.
                        var slice = block.SliceModel[j % 4];
                        slice.TriggerFx.Clear();
                    }
                }
            }
            // Called once after the whole area has been edited, not once per slice.
            StoreUndo(game);
        }

        /// <summary>
        /// Overwrites every slice in the selection with copies of copySource; it does nothing when
        /// no selection start exists.
        /// </summary>
        private void ExpandTriggerFXInArea(SelbevexCoreGame game, List<TriggerFXData> copySource)
        {
            if (AutomationSelectStart != null)
            {
                // Snapshots the source entries first, so the written values come from a fixed copy
                // even when the source slice lies inside the area being overwritten.
                List<TriggerFXData> copyBuffer = new List<TriggerFXData>();
                foreach (var triggerFxData in copySource)
                {
                    copyBuffer.Add(
                        new TriggerFXData()
                        {
                            Id = triggerFxData.Id,
                            Param = triggerFxData.Param
                        }
                    );
                }
                for (int i = AutomationSelectStart.Y; i <= AutomationSelectEnd.Y; i++)
                {
                    for (int j = AutomationSelectStart.VirtualizedX; j < AutomationSelectEnd.VirtualizedX; j++)
                    {
                        var channel = game.MasterSong.LaneHolders[i].Channel;
                        var block = game.MasterSong.SafeGetBlockVirtualizedX(j, channel);
                        if (block != null)
                        {
                            var slice = block.SliceModel[j % 4];

                            // Each target slice gets a new list holding new TriggerFXData objects,
                            // so no two slices share a list or an entry.
                            slice.TriggerFx = new List<TriggerFXData>();

                            foreach (var triggerFxData in copyBuffer)
                            {
                                slice.TriggerFx.Add(
                                    new TriggerFXData()
                                    {
                                        Id = triggerFxData.Id,
                                        Param = triggerFxData.Param
                                    }
                                );
                            }
                        }
                    }
                }
                StoreUndo(game);
            }
        }

        /// <summary>
        /// Copies the effect lists of the selected area into TriggerFxCopyBuffer, indexed [column
        /// offset, lane offset]. Columns 9 to 12 over lanes 1 to 2 give a 3-by-2 buffer. The song
        /// is not changed, so no undo step is stored.
        /// </summary>
        private void CopyTriggerFXArea(SelbevexCoreGame game)
        {
            // Width excludes the end column and height includes the end lane, matching the loop
            // bounds below.
            TriggerFxCopyBuffer = new SliceModel[AutomationSelectEnd.VirtualizedX - AutomationSelectStart.VirtualizedX, AutomationSelectEnd.Y - AutomationSelectStart.Y + 1];
            int cp1 = 0;
            int cp2 = 0;
            for (int y = AutomationSelectStart.Y; y <= AutomationSelectEnd.Y; y++)
            {
                cp2 = 0;
                for (int x = AutomationSelectStart.VirtualizedX; x < AutomationSelectEnd.VirtualizedX; x++)
                {
                    var channel = game.MasterSong.LaneHolders[y].Channel;
                    var block = game.MasterSong.SafeGetBlockVirtualizedX(x, channel);
                    if (block != null)
                    {
                        var slice = block.SliceModel[x % 4];
                        // Positions with no block leave their cell null; paste reads a null cell
                        // as "no effects".
                        TriggerFxCopyBuffer[cp2, cp1] = new SliceModel();
                        TriggerFxCopyBuffer[cp2, cp1].TriggerFx = new List<TriggerFXData>();
                        foreach (var triggerFxData in slice.TriggerFx)
                        {
                            TriggerFxCopyBuffer[cp2, cp1].TriggerFx.Add(
                                new TriggerFXData()
                                {
                                    Id = triggerFxData.Id,
                                    Param = triggerFxData.Param
                                }
                            );
                        }
                    }
                    // Advances even when no block exists, so buffer cells stay aligned with their
                    // columns.
                    cp2++;
                }
                cp1++;
            }
        }
        /// <summary>
        /// Writes the buffer back with its top-left corner at the cursor lane and the cursor's
        /// column (CursX*4 + cursXSubPos). Each existing target slice has its list replaced, so a
        /// null buffer cell clears that slice.
        /// </summary>
        private void PasteTriggerFXArea(SelbevexCoreGame game)
        {
            var ix = 0;
            var i = 0;
            // Stops at the last lane, so rows of the buffer beyond the song's lanes are dropped.
            for (int y = CursY; y < CursY + TriggerFxCopyBuffer.GetLength(1) && y < game.MasterSong.LaneHolders.Count(); y++)
            {
                i = 0;
                // Columns are not clamped here; where SafeGetBlockVirtualizedX returns null the
                // slice is skipped, but i still advances to keep the buffer aligned.
                for (int x = CursX * 4 + cursXSubPos; x < CursX * 4 + cursXSubPos + TriggerFxCopyBuffer.GetLength(0); x++)
                {
                    var channel = game.MasterSong.LaneHolders[y].Channel;
                    var block = game.MasterSong.SafeGetBlockVirtualizedX(x, channel);
                    if (block != null)
                    {
                        var slice = block.SliceModel[x % 4];
                        slice.TriggerFx = new List<TriggerFXData>();
                        // The index order [column, lane] matches the layout written by
                        // CopyTriggerFXArea.
                        if (TriggerFxCopyBuffer[i, ix] != null && TriggerFxCopyBuffer[i, ix].TriggerFx != null)
                        {
                            foreach (var triggerFxData in TriggerFxCopyBuffer[i, ix].TriggerFx)
                            {
                                slice.TriggerFx.Add(
                                    new TriggerFXData()
                                    {
                                        Id = triggerFxData.Id,
                                        Param = triggerFxData.Param
                                    }
                                );
                            }
                        }
                    }
                    i++;
                }
                ix++;
            }
            StoreUndo(game);
        }

        /// <summary>
        /// Pairs a speed value with its display label; the constructor takes the speed first and
        /// the text second.
        /// </summary>
        public class FilterSpeed
        {
            public string Text { get; set; }
            public float Speed { get; set; }

            public FilterSpeed(float speed, string txt)
            {
                this.Text = txt;
                this.Speed = speed;
            }
        }
    }
}
