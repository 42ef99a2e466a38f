/*
 * Builds the sequencer's context menus and carries out the edits they trigger. These cover
 * automation clearing and pasting, trick speed and position shifts over a selected range, channel
 * reordering, removal, renaming, sidechain and reverb choice, and the effector chain. Most menu
 * methods build a list of MenuItem entries whose Action lambdas capture the game and the target
 * channel. They wrap that list in a ContextMenu model placed at the cursor or beside a parent
 * menu, and push it onto ScreenManager. Automation edits read the shared selection state
 * (AutomationSelectStart/End, AutomationSelectStartChannel, CurrentAutomationEdit) or the cursor,
 * change slots in each block, clear VertexValid and then call StoreUndo once. Channel order is
 * held in each channel's Position value, so moves swap Position values and adjust CursY to follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selbevex.AudioEngine;
using selbevex.AudioEngine.Effects.Effectors;
using MoreLinq;
using Newtonsoft.Json;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Resets each automation slot in the selected range to a fixed value for the lane being
        /// edited, then records one undo step. The range runs from AutomationSelectStart up to but
        /// not including AutomationSelectEnd, on AutomationSelectStartChannel only.
        /// </summary>
        public void ClearAutomationArea(SelbevexCoreGame game)
        {
            // Does nothing, and stores no undo, unless both ends of the automation selection have
            // been set.
            if (AutomationSelectStart == null || AutomationSelectEnd == null) return;
            var modifiedItems = 0;
            // x counts virtualized columns, and the slot inside the returned block is x % 4, so
            // columns 5 and 9 both use slot 1 of their blocks.
            for (var x = AutomationSelectStart.VirtualizedX; x < AutomationSelectEnd.VirtualizedX; x++)
            {
                var cBlock = game.MasterSong.SafeGetBlockVirtualizedX(x, AutomationSelectStartChannel);
                var auto = cBlock.AutomationSystem[CurrentAutomationEdit].Automation[x % 4];
                // The reset value depends on CurrentAutomationEdit: lane 0 goes to 0.75 at both
                // ends, lanes 1 and 2 go to 1, and lane 3 goes to 0. For any other lane index the
                // slot keeps its values but is still flagged below.
                if (CurrentAutomationEdit == 0) cBlock.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new SongData.AutomationDataClass(0.75f, 0.75f);
                if (CurrentAutomationEdit == 1) cBlock.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new SongData.AutomationDataClass(1f, 1f);
                if (CurrentAutomationEdit == 2) cBlock.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new SongData.AutomationDataClass(1f, 1f);
                if (CurrentAutomationEdit == 3) cBlock.AutomationSystem[CurrentAutomationEdit].Automation[x % 4] = new SongData.AutomationDataClass(0f, 0f);
                // Clearing VertexValid marks the lane's vertex data as out of date, and IsDirty
                // marks the block as changed, so code that checks these flags picks up the reset.
                cBlock.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
                cBlock.IsDirty = true;

                modifiedItems++;
            }
            // Undo is stored after the loop, so the whole cleared range is one undo step.
            StoreUndo(game);
        }

        /// <summary>
        /// Writes the entries of AutomationCopyBuffer into consecutive automation slots, starting
        /// at the cursor column on the current channel and on the lane chosen by
        /// CurrentAutomationEdit. Entry j lands j columns to the right of the cursor, so a
        /// four-entry buffer pasted at column 10 fills columns 10 to 13.
        /// </summary>
        public void PasteAutomationArea(SelbevexCoreGame game)
        {
            for (int j = 0; j < AutomationCopyBuffer.Length; j++)
            {
                // A fresh packed position is built from the cursor for each entry, so the offset j
                // is added to the cursor column and not to the previous entry's column.
                var aPos = new AutomationPackedPosition(CursX, CursY, cursXSubPos);
                aPos.VirtualizedX = aPos.VirtualizedX + j;
                var cBlock = game.MasterSong.SafeGetBlockVirtualizedX(aPos.VirtualizedX, currentChannel);
                // The existing slot object is updated field by field instead of being replaced.
                var auto = cBlock.AutomationSystem[CurrentAutomationEdit].Automation[aPos.Xsub % 4];
                auto.AmpEnd = AutomationCopyBuffer[j].AmpEnd;
                auto.AmpStart = AutomationCopyBuffer[j].AmpStart;
                auto.End = AutomationCopyBuffer[j].End;
                auto.Start = AutomationCopyBuffer[j].Start;
                // The pasted slot gets a new TrickSystem built from the buffer's one, so it does
                // not hold the buffer's TrickSystem object.
                auto.TrickSystem = new SongData.TrickSystem(AutomationCopyBuffer[j].TrickSystem);
                cBlock.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
                cBlock.IsDirty = true;
            }
            // The whole paste is one undo step; an empty buffer still stores one.
            StoreUndo(game);
        }

        /// <summary>
        /// Lists the tricks known to ATSManager at the cursor; choosing one calls SetTrick with
        /// that trick's Index and closes the menu.
        /// </summary>
        public void OpenTrickMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = ATSManager.Tricks.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Name, Action = () => SetTrick(game, x.Index), CloseOnAction = true }).ToList()
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Opens the same trick list as a Mac-style submenu whose top-left corner sits at the
        /// parent menu's right edge and top.
        /// </summary>
        public void OpenTrickMenu(SelbevexCoreGame game, Microsoft.Xna.Framework.Rectangle positionOfParentMenu)
        {
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = new Microsoft.Xna.Framework.Vector2(positionOfParentMenu.Right, positionOfParentMenu.Y),
                ContextMenuItems = ATSManager.Tricks.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Name, Action = () => SetTrick(game, x.Index), CloseOnAction = true }).ToList(),
                MacStyle = true
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Works like the submenu trick list, but the choice goes to SetProLanesTrick instead of
        /// SetTrick.
        /// </summary>
        public void OpenProLanesTrickMenu(SelbevexCoreGame game, Microsoft.Xna.Framework.Rectangle positionOfParentMenu)
        {
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = new Microsoft.Xna.Framework.Vector2(positionOfParentMenu.Right, positionOfParentMenu.Y),
                ContextMenuItems = ATSManager.Tricks.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Name, Action = () => SetProLanesTrick(game, x.Index), CloseOnAction = true }).ToList(),
                MacStyle = true
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Gives each slot in the automation selection the chosen trick speed and a start position.
        /// Positions are spaced by 128 × speed and wrapped into 0 to 512. Assumes both selection
        /// ends are set.
        /// </summary>
        private void SetSpeed(SelbevexCoreGame game, float argSpeed)
        {
            var filter_speed = argSpeed;
            float currrentPos = 0f;
            float phase = 0f;
            // At speeds of 8 and above the step stays 0, so every slot starts at position 0.
            if (filter_speed < 8f)
            {
                phase = 128f * filter_speed;
            }
            for (var i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
            {
                var derp = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStartChannel);
                // Speed 3 gives a step of 384, so positions run 0, 384, 256 (768 % 512), 128, 0.
                // Speed 4 gives a step of 512, so every position wraps to 0. Speed 0.5 gives 0,
                // 64, 128 and onward.
                derp.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = currrentPos % 512f;
                derp.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = filter_speed;
                derp.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
                currrentPos += phase;
            }
            // The whole range is one undo step.
            StoreUndo(game);
        }

        /// <summary>
        /// Moves the trick position of each slot in the automation selection by shift_speed,
        /// wrapping within 0 to 512. When isLeft is true the amount is added; otherwise it is
        /// subtracted.
        /// </summary>
        private void SetShift(SelbevexCoreGame game, float argSpeed, bool isLeft)
        {
            var shift_speed = argSpeed;
            for (var i = AutomationSelectStart.VirtualizedX; i < AutomationSelectEnd.VirtualizedX; i++)
            {
                var derp = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStartChannel);
                if (isLeft)
                {
                    // For example, position 500 shifted left by 32 gives 532 % 512 = 20.
                    derp.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (derp.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos + shift_speed) % 512f;
                }
                else
                {
                    // 512 is added before the modulo because C# % keeps the sign of the left
                    // operand. Position 10 shifted right by 32 gives (10 - 32 + 512) % 512 = 490
                    // rather than -22. The result stays in range while the shift is no more than
                    // the position plus 512, which holds for the amounts OpenTrickShiftSpeed
                    // offers (at most 256) on a non-negative position.
                    derp.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (derp.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos - shift_speed + 512f) % 512f;
                }
                derp.AutomationSystem[CurrentAutomationEdit].VertexValid = false;
            }
            // The whole range is one undo step.
            StoreUndo(game);
        }

        /// <summary>
        /// Clipboard submenu shown at the cursor; each item runs its edit and then closes the menu.
        /// </summary>
        private void OpenMouseEditMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            ScreenManager.AddScreen(new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem{ Text = "Copy", Action = () => Copy(game), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem{ Text = "Cut (Clear)", Action = () => Cut(game), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem{ Text = "Cut (Collapse)", Action = () => CutAndCollapse(game, false), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem{ Text = "Paste (Overwrite)", Action = () => Paste(game), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem{ Text = "Paste (Insert)", Action = () => PasteInsert(game, false), CloseOnAction = true },
                    new ContextMenu.ContextMenuModel.MenuItem{ Text = "Clear Area", Action = () => ClearArea(game), CloseOnAction = true },
                }
            }));
        }

        /// <summary>
        /// Builds the cursor menu for the loop editor. Every item depends on CursY being above -1,
        /// so with the cursor off the rows the menu opens with no items.
        /// </summary>
        private void OpenLoopEditorMultiMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            if (CursY > -1)
            {
                // Insert Menu is offered only when the cursor row is within the channel lane count
                // and the current channel is not the master.
                if (channelLanes(game.MasterSong) > CursY && !currentChannel.IsMaster)
                {
                    // The block under the cursor is read when the menu is built, so the insert
                    // screen gets that block's pack, loop and slice even if the cursor moves
                    // before the item is picked. With no block there, all three are passed as
                    // null.
                    var currentBlock = game.MasterSong.SafeGetBlock(CursX, currentChannel);
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem{ Text = "Insert Menu", Action = () => OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, currentBlock?.Pack, currentBlock?.Loop, currentBlock?.Slice, game), CloseOnAction = true });
                }
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Quick Delete Block", Action = () => ClearCurrentBlock(game), CloseOnAction = true });
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Quick Delete Slice", Action = () => ClearCurrentSlice(game), CloseOnAction = true });
                // Edit opens the clipboard submenu and is marked as leading to a further menu
                // instead of closing this one.
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Edit", Action = () => OpenMouseEditMenu(game, inputState), GoesToFurtherMenu = true });
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Quick Copy and Duplicate", Action = () => CopyAndPaste(game), CloseOnAction = true });
            }
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Returns where a menu should appear: the live mouse position while the mouse is active,
        /// and the stored cursorPosition otherwise.
        /// </summary>
        public Microsoft.Xna.Framework.Vector2 CursorPosition(StateAwareInputState inputState)
        {
            var enable_hardware_cursor = inputState.MouseActive;
            if (enable_hardware_cursor)
            {
                return inputState.CurrentState.MouseStatePosition;
            }
            else return cursorPosition;
        }

        /// <summary>
        /// Single-target variant of the loop editor menu. Add Channel is always offered, even when
        /// CursY is -1 and no other items exist.
        /// </summary>
        private void OpenLoopEditorMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            if (CursY > -1)
            {
                // The master test reads the channel at row CursY of OrderedChannels, after the
                // lane count check has passed.
                if (channelLanes(game.MasterSong) > CursY && !game.MasterSong.OrderedChannels[CursY].IsMaster)
                {
                    var derp = game.MasterSong.SafeGetBlock(CursX, currentChannel);
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem{ Text = "Insert Menu", Action = () => OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, derp?.Pack, derp?.Loop, derp?.Slice, game), CloseOnAction = true });
                }
                // This Clear Area item stores an undo step after clearing and does not set
                // CloseOnAction.
                menuItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem> {
                    new ContextMenu.ContextMenuModel.MenuItem { Text = "Clear Area", Action = () =>
                    {
                        ClearArea(game);
                        StoreUndo(game);
                        } }
                });
            }
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Add Channel", Action = () => OpenAddChannelMenu(game, inputState), CloseOnAction = true });
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });
            ScreenManager.AddScreen(cW);
        }


        /// <summary>
        /// Asks for confirmation before deleting. Only OK calls ActuallyRemoveChannel; Cancel just
        /// writes a debug line.
        /// </summary>
        public void RemoveChannel(SelbevexCoreGame game, SongData.Channel channel)
        {
            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams
            {
                Title = "Really remove " + channel.Name + "?",
                Body = "There is no undo for this action\r\nAre you really sure you want to remove it?",
                OkayAction = () => ActuallyRemoveChannel(game, channel),
                CancelAction = () => System.Diagnostics.Debug.WriteLine("Cancel")
            }));
        }

        /// <summary>
        /// Removes the channel from the song's Channels list; no undo step is stored.
        /// </summary>
        private void ActuallyRemoveChannel(SelbevexCoreGame game, SongData.Channel channel)
        {
            game.MasterSong.Channels.Remove(channel);
        }

        /// <summary>
        /// Moves the current channel one row down by swapping its Position with the next channel in
        /// OrderedChannels, then moves CursY with it. For example, rows 2 and 3 with positions 3
        /// and 5 end with the current channel at 5 and the other at 3.
        /// </summary>
        public void MoveChannelDown(SelbevexCoreGame game)
        {
            var orderedChannels = game.MasterSong.OrderedChannels;
            int y = orderedChannels.IndexOf(currentChannel);
            // Nothing happens on the last row, or when the next row is beyond the channel lane
            // count.
            if (y + 1 < orderedChannels.Count)
            {
                int pos1 = orderedChannels[y].Position;
                int pos2 = orderedChannels[y + 1].Position;
                if (y + 1 < (channelLanes(game.MasterSong)))
                {
                    orderedChannels[y].Position = pos2;
                    orderedChannels[y + 1].Position = pos1;
                    CursY++;
                }
            }
        }
        /// <summary>
        /// Moves the current channel one row up by swapping Position values with the channel above.
        /// Expects the current channel to have a row above it, since index y - 1 is read before any
        /// check.
        /// </summary>
        public void MoveChannelUp(SelbevexCoreGame game)
        {
            var orderedChannels = game.MasterSong.OrderedChannels;
            int y = orderedChannels.IndexOf(currentChannel);
            int pos1 = orderedChannels[y - 1].Position;
            int pos2 = orderedChannels[y].Position;
            // The swap is skipped when the row above is the master, so a master channel above the
            // current one keeps its place.
            if (!orderedChannels[y - 1].IsMaster)
            {
                orderedChannels[y - 1].Position = pos2;
                orderedChannels[y].Position = pos1;
                CursY--;
            }
        }

        /// <summary>
        /// Swaps Position with the nearest channel whose Position is lower, found by value rather
        /// than by list index, so gaps in the numbers are skipped. With positions 1, 4 and 9, a
        /// channel at 9 swaps with the one at 4. First throws if no channel has a lower Position.
        /// </summary>
        public void MoveChannelUp(SelbevexCoreGame game, SongData.Channel chan)
        {
            var orderedChannels = game.MasterSong.OrderedChannels;
            int posx = chan.Position;
            var cArray = orderedChannels.Where(x => x.Position < posx).OrderByDescending(x => x.Position).First();
            int pos2 = cArray.Position;
            if (!cArray.IsMaster)
            {
                cArray.Position = posx;
                chan.Position = pos2;
                CursY--;
            }
        }

        /// <summary>
        /// Swaps Position with the nearest channel whose Position is higher, skipping gaps, unless
        /// that channel is the master. First throws if no channel has a higher Position.
        /// </summary>
        public void MoveChannelDown(SelbevexCoreGame game, SongData.Channel chan)
        {
            var orderedChannels = game.MasterSong.OrderedChannels;
            int posx = chan.Position;
            var cArray = orderedChannels.Where(x => x.Position > posx).OrderBy(x => x.Position).First();
            int pos2 = cArray.Position;
            if (!cArray.IsMaster)
            {
                cArray.Position = posx;
                chan.Position = pos2;
                CursY--;
            }
        }

        /// <summary>
        /// Hands the selection rectangle to songUtilities.ClearArea; the casts truncate the float
        /// corners, so 3.7 becomes 3. No undo is stored here.
        /// </summary>
        public void ClearArea(SelbevexCoreGame game)
        {
            songUtilities.ClearArea(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
        }

        /// <summary>
        /// Offers trick speeds from 0.125x to 64x at the cursor and passes the choice to SetSpeed.
        /// Through SetSpeed's stepping, 4x and every speed of 8x or more start all slots at
        /// position 0.
        /// </summary>
        public void OpenSetFilterSpeed(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            var menuItems = new List<FilterSpeed>
            {
                new FilterSpeed(0.125f, "0.125x"),
                new FilterSpeed(0.25f, "0.25x"),
                new FilterSpeed(0.5f, "0.5x"),
                new FilterSpeed(1f, "1x"),
                new FilterSpeed(2f, "2x"),
                new FilterSpeed(3f, "3x"),
                new FilterSpeed(4f, "4x (Standard)"),
                new FilterSpeed(5f, "5x"),
                new FilterSpeed(6f, "6x"),
                new FilterSpeed(7f, "7x"),
                new FilterSpeed(8f, "8x"),
                new FilterSpeed(9f, "9x"),
                new FilterSpeed(10f, "10x"),
                new FilterSpeed(11f, "11x"),
                new FilterSpeed(12f, "12x"),
                new FilterSpeed(16f, "16x"),
                new FilterSpeed(32f, "32x"),
                new FilterSpeed(64f, "64x"),
            };
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Text, Action = () => SetSpeed(game, x.Speed) }).ToList()
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Opens the same speed list as a Mac-style submenu placed at the parent menu's right edge
        /// and top.
        /// </summary>
        public void OpenSetFilterSpeed(SelbevexCoreGame game, Microsoft.Xna.Framework.Rectangle positionOfParentMenu)
        {
            var menuItems = new List<FilterSpeed>
            {
                new FilterSpeed(0.125f, "0.125x"),
                new FilterSpeed(0.25f, "0.25x"),
                new FilterSpeed(0.5f, "0.5x"),
                new FilterSpeed(1f, "1x"),
                new FilterSpeed(2f, "2x"),
                new FilterSpeed(3f, "3x"),
                new FilterSpeed(4f, "4x (Standard)"),
                new FilterSpeed(5f, "5x"),
                new FilterSpeed(6f, "6x"),
                new FilterSpeed(7f, "7x"),
                new FilterSpeed(8f, "8x"),
                new FilterSpeed(9f, "9x"),
                new FilterSpeed(10f, "10x"),
                new FilterSpeed(11f, "11x"),
                new FilterSpeed(12f, "12x"),
                new FilterSpeed(16f, "16x"),
                new FilterSpeed(32f, "32x"),
                new FilterSpeed(64f, "64x"),
            };
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = new Microsoft.Xna.Framework.Vector2(positionOfParentMenu.Right, positionOfParentMenu.Y),
                ContextMenuItems = menuItems.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Text, Action = () => SetSpeed(game, x.Speed) }).ToList(),
                MacStyle = true
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Offers shift amounts in powers of two from 1 to 256; the chosen amount and the captured
        /// direction flag go to SetShift.
        /// </summary>
        public void OpenTrickShiftSpeed(SelbevexCoreGame game, StateAwareInputState inputState, bool isLeft)
        {
            var menuItems = new List<FilterSpeed>
            {
                new FilterSpeed(1f, "1x"),
                new FilterSpeed(2f, "2x"),
                new FilterSpeed(4f, "4x"),
                new FilterSpeed(8f, "8x"),
                new FilterSpeed(16f, "16x"),
                new FilterSpeed(32f, "32x"),
                new FilterSpeed(64f, "64x"),
                new FilterSpeed(128f, "128x"),
                new FilterSpeed(256f, "256x")
            };
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Text, Action = () => SetShift(game, x.Speed, isLeft) }).ToList()
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Opens the same shift list as a Mac-style submenu placed at the parent menu's right edge
        /// and top.
        /// </summary>
        public void OpenTrickShiftSpeed(SelbevexCoreGame game, Microsoft.Xna.Framework.Rectangle positionOfParentMenu, bool isLeft)
        {
            var menuItems = new List<FilterSpeed>
            {
                new FilterSpeed(1f, "1x"),
                new FilterSpeed(2f, "2x"),
                new FilterSpeed(4f, "4x"),
                new FilterSpeed(8f, "8x"),
                new FilterSpeed(16f, "16x"),
                new FilterSpeed(32f, "32x"),
                new FilterSpeed(64f, "64x"),
                new FilterSpeed(128f, "128x"),
                new FilterSpeed(256f, "256x")
            };
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = new Microsoft.Xna.Framework.Vector2(positionOfParentMenu.Right, positionOfParentMenu.Y),
                ContextMenuItems = menuItems.Select(x => new ContextMenu.ContextMenuModel.MenuItem { Text = x.Text, Action = () => SetShift(game, x.Speed, isLeft) }).ToList(),
                MacStyle = true
            });
            ScreenManager.AddScreen(cW);
        }
        
        /// <summary>
        /// Per-channel options menu. Remove and Rename are left out for the master channel, the
        /// sidechain source item is left out in gamepad mode, and Set Reverb Type is always
        /// present.
        /// </summary>
        public void OpenAdvancedChannelOptions(SelbevexCoreGame game, SongData.Channel channel, StateAwareInputState inputState, bool gamepadMode = false)
        {
            var childMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            if(!channel.IsMaster)
                childMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Remove Channel", Action = () => RemoveChannel(game, channel), CloseOnAction= true });
            if (!channel.IsMaster)
                childMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Rename Channel", Action = () => RenameChannel(game, channel), CloseOnAction = true });
            if (!gamepadMode)
                childMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Set SideChain Source", Action = () => OpenSideChainSourceMenu(game, channel, inputState), GoesToFurtherMenu = true });
            childMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem { Text = "Set Reverb Type", Action = () => OpenReverbTypeMenu(game, channel, inputState), GoesToFurtherMenu = true });

            // Mac style is used only when the user setting asks for it and the screen is in mouse
            // mode.
            var cW2 = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = childMenuItems,                
                MacStyle = game.UserSettings.MacMenus && MouseMode
            });
            ScreenManager.AddScreen(cW2);
        }

        /// <summary>
        /// Opens a text dialog pre-filled with the current name. OK assigns the entered string as
        /// the channel name, and Cancel leaves it unchanged.
        /// </summary>
        private void RenameChannel(SelbevexCoreGame game, SongData.Channel channel)
        {
            ScreenManager.AddScreen(new DialogScreen(game, new DialogScreen.DialogParams
            {
                Title = "Enter channel name",
                Body = "Please enter a name for the channel currently named\r\n\"" + channel.Name + "\"",
                CancelAction = () =>
                {
                    System.Diagnostics.Debug.WriteLine("Cancelled");
                },
                StringOkayAction = (string v) =>
                {
                    channel.Name = v;
                },
                StringPlaceHolder = "Enter Channel Name",
                StringStarter = channel.Name
            }));
        }

        /// <summary>
        /// Stores the source channel's Id rather than the channel object; OpenSideChainSourceMenu
        /// matches against that Id.
        /// </summary>
        private void SetChannelSideChainSource(SelbevexCoreGame game, SongData.Channel channel, SongData.Channel source)
        {
            channel.SideChainSource = source.Id;
        }

        /// <summary>
        /// Lists every non-master channel other than this one as a sidechain source. A check mark
        /// shows on the one whose Id equals channel.SideChainSource.
        /// </summary>
        public void OpenSideChainSourceMenu(SelbevexCoreGame game, SongData.Channel channel, StateAwareInputState inputState)
        {
            var childMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            foreach(var thisChannel in game.MasterSong.Channels)
            {
                if (thisChannel.IsMaster) continue;
                if (thisChannel == channel) continue;
                // The Id and the channel are copied into locals that the lambdas below capture.
                Guid cid = thisChannel.Id;
                SongData.Channel cc = thisChannel;
                childMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = thisChannel.Name,
                    Action = () =>
                    {
                        SetChannelSideChainSource(game, channel, cc);
                    },
                    GetCheckBox = () => channel.SideChainSource != null && channel.SideChainSource == cid,
                });
            }

            var cW2 = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = childMenuItems,
                MacStyle = game.UserSettings.MacMenus && MouseMode
            });
            ScreenManager.AddScreen(cW2);
        }

        /// <summary>
        /// Adds one item per name from ReverbLibrary.AvailableReverbs(). Picking one sets
        /// channel.ReverbType to that name, and the check mark shows on the name equal to the
        /// current type.
        /// </summary>
        public void OpenReverbTypeMenu(SelbevexCoreGame game, SongData.Channel channel, StateAwareInputState inputState)
        {
            var childMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            foreach(var thisreverb in ReverbLibrary.AvailableReverbs())
            {
                childMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = thisreverb,
                    Action = () =>
                    {
                        channel.ReverbType = thisreverb;
                    },
                    GetCheckBox = () => channel.ReverbType == thisreverb,
                });
            }
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = childMenuItems,
                MacStyle = game.UserSettings.MacMenus && MouseMode
            });
            ScreenManager.AddScreen(cW);
        }

        /// <summary>
        /// Opens a window for editing the channel's effector chain. Every level of navigation
        /// reuses one ContextMenuModel: choosing an item replaces that model's ContextMenuItems
        /// with a submenu. Each change to the chain rebuilds the top list into the same model, so
        /// the window returns to the top after every edit. When simple is true, the Move Up and
        /// Move Down items are left out.
        /// </summary>
        public void ManageEffectors(SelbevexCoreGame game, SongData.Channel channel, bool simple = false)
        {
            var existingEffectors = channel.Effectors;
            ContextMenu.ContextMenuModel effectorModel = null; // the window's model; the items change its list
            // Builds the top list: one entry per effector in chain order, then New Effector. Each
            // entry captures its list index at build time, and those indexes stay correct because
            // every chain edit below calls mktopmenu again.
            List<ContextMenu.ContextMenuModel.MenuItem> mktopmenu()
            {
                var emItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
                var emDict = new Dictionary<string, IEffector>();
                foreach (var e in channel.Effectors)
                {
                    string name;
                    // A Filter is named by its own GetName. Any other effector is named by the key
                    // in EffectorManager.Effectors whose registered type equals the effector's
                    // type; First throws if the type is not registered.
                    if (e.Effector.GetType() == typeof(Filter))
                    {
                        Filter fe = (Filter)e.Effector;
                        name = fe.GetName();
                    }
                    else
                    {
                        name = EffectorManager.Effectors.First(t => t.Value == e.Effector.GetType()).Key;
                    }
                    var index = emItems.Count;
                    emItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = name,
                        GoesToFurtherMenu = true,
                        Action = () =>
                        {
                            selectItem(effectorModel, index);
                        }
                    });
                    emDict[name] = e.Effector;
                }
                emItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "New Effector",
                    GoesToFurtherMenu = true,
                    Action = () =>
                    {
                        // New Effector passes the chain length as the index, which selectItem
                        // reads as a request to add at the end.
                        selectItem(effectorModel, channel.Effectors.Count);
                    }
                });
                return emItems;
            };

            // the item at i of the top menu was chosen: the effectors to add after the last one, or what to do with the effector at i
            ContextMenu.ContextMenuModel selectItem(ContextMenu.ContextMenuModel model, int i)
                {
                    // Any index past the last effector shows every registered effector kind.
                    // Picking one inserts a shim with that name at index i, which is the end of
                    // the chain, calls SyncEffectorLanes and shows the top list again.
                    if (i > channel.Effectors.Count - 1 && !simple)
                    {
                        model.ContextMenuItems = EffectorManager.Effectors.Select(t => new ContextMenu.ContextMenuModel.MenuItem()
                        {

                            Text = t.Key,
                            Action = () =>
                            {

                                var en = new SongData.SerializableEffectorShim { EffectorName = t.Key };
                                channel.Effectors.Insert(i, en);
                                channel.SyncEffectorLanes();
                                model.ContextMenuItems = mktopmenu();
                            },
                            CloseOnAction = true
                        }).ToList();
                        return model;
                    }
                    else if (i > channel.Effectors.Count - 1 && simple)
                    {
                        model.ContextMenuItems = EffectorManager.Effectors.Select(t =>
                        {
                            var item1 = new ContextMenu.ContextMenuModel.MenuItem()
                            {
                                Text = t.Key,
                                Action = () =>
                                {
                                    var en = new SongData.SerializableEffectorShim { EffectorName = t.Key };
                                    channel.Effectors.Insert(i, en);
                                    channel.SyncEffectorLanes();
                                    model.ContextMenuItems = mktopmenu();
                                },
                                CloseOnAction = true
                            };
                            return item1;
                        }).ToList();

                        return model;
                    }

                    // For an existing effector, thisElement keeps a reference to it so the move
                    // items can find it again by reference.
                    var thisElement = channel.Effectors[i];
                    // submenumodel is the same object as model, so the submenu replaces the top
                    // list inside the one window.
                    var submenumodel = model;

                    List<ContextMenu.ContextMenuModel.MenuItem> Newsubmenumenu()
                    {
                        var sMMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                        {
                            new ContextMenu.ContextMenuModel.MenuItem()
                            {
                                Text = "New Effector After",
                                Action = () =>
                                {
                                    // New Effector After first swaps in the list of effector
                                    // kinds. It then inserts the chosen one at i + 1, directly
                                    // after the selected effector.
                                    submenumodel.ContextMenuItems = EffectorManager.Effectors.Select(t => new ContextMenu.ContextMenuModel.MenuItem()
                                    {
                                        Text = t.Key,
                                        Action = () =>
                                        {
                                            var en = new SongData.SerializableEffectorShim { EffectorName = t.Key };
                                            channel.Effectors.Insert(i + 1, en);
                                            channel.SyncEffectorLanes();
                                            model.ContextMenuItems = mktopmenu();
                                        },
                                        CloseOnAction = true
                                    }).ToList();
                                }
                            },
                            new ContextMenu.ContextMenuModel.MenuItem()
                            {
                                Text = "Remove Effector",
                                Action = () =>
                                {
                                    // Removal uses the index captured when the top list was built.
                                    channel.Effectors.RemoveAt(i);
                                    model.ContextMenuItems = mktopmenu();
                                },
                                CloseOnAction = true
                            }
                        };

                        if (!simple)
                        {
                            sMMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                            {
                                Text = "Move Up",
                                Action = () =>
                                {
                                    // Move Up finds the effector by reference rather than by i and
                                    // swaps it with its predecessor, then rebuilds the top list.
                                    // For the first effector nothing changes and the top list is
                                    // not rebuilt.
                                    int j = 0;
                                    while (j < channel.Effectors.Count)
                                    {
                                        if (channel.Effectors[j] == thisElement)
                                        {
                                            if (j > 0)
                                            {
                                                var efTemp = channel.Effectors[j - 1];
                                                channel.Effectors[j - 1] = channel.Effectors[j];
                                                channel.Effectors[j] = efTemp;
                                                model.ContextMenuItems = mktopmenu();
                                            }
                                            break;
                                        }
                                        j++;
                                    }
                                },
                                CloseOnAction = true
                            });
                            sMMenuItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                            {
                                Text = "Move Down",
                                Action = () =>
                                {
                                    int j = 0;
                                    while (j < channel.Effectors.Count)
                                    {
                                        if (channel.Effectors[j] == thisElement)
                                        {
                                            // In a chain of three, moving the effector at index 1
                                            // down swaps it with index 2; at index 2 the check
                                            // fails and nothing moves.
                                            if (j < channel.Effectors.Count - 1)
                                            {
                                                var efTemp = channel.Effectors[j + 1];
                                                channel.Effectors[j + 1] = channel.Effectors[j];
                                                channel.Effectors[j] = efTemp;
                                                model.ContextMenuItems = mktopmenu();
                                            }
                                            break;
                                        }
                                        j++;
                                    }
                                },
                                CloseOnAction = true
                            });
                        }
                        return sMMenuItems;
                    };

                    submenumodel.ContextMenuItems = Newsubmenumenu();



                    return model;
                }

            ContextWindow effectorScreen = null;
            var menuItems = mktopmenu();
            // effectorModel is assigned here, after the local functions that capture it and before
            // any item can run; the window shows this model.
            effectorModel = new ContextMenu.ContextMenuModel { ContextMenuItems = menuItems };
            // The window also gets a factory that builds a fresh top-level model from the current
            // chain, with the Manage Effectors tab title.
            effectorScreen = new ContextWindow(game.Assets, effectorModel, new List<ContextWindow.GetNewMenuModel>
            {
                new ContextWindow.GetNewMenuModel(() => new ContextMenu.ContextMenuModel { ContextMenuItems = mktopmenu(), TabTitle = "Manage Effectors" })
            }, "Manage Effectors");


            ScreenManager.AddScreen(effectorScreen);
        }

        /// <summary>
        /// Shows one item per distinct effector name among the channel's automation lanes, in order
        /// of first appearance. Picking one opens OpenSetActiveLaneLaneMenu for that name.
        /// </summary>
        public void OpenSetActiveLaneMenu(SelbevexCoreGame game, SongData.Channel channel, StateAwareInputState inputState)
        {
            // A missing lane list is replaced by an empty one stored on the channel, so the menu
            // opens empty instead of failing.
            if (channel.AutomationLanes == null)
            {
                channel.AutomationLanes = new List<SongData.Channel.AutomationLane>();
            }
            var cW = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                MacStyle = true,
                Position = CursorPosition(inputState),
                ContextMenuItems = channel.AutomationLanes.GroupBy(p => p.Effector).Select(group => group.First()).Select(l =>
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = l.Effector,
                        GoesToFurtherMenu = true,                   
                        Action = () => OpenSetActiveLaneLaneMenu(game, channel, inputState, l.Effector)
                    }).ToList()
            });
            ScreenManager.AddScreen(cW);
        }
    }
}
