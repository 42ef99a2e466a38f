/*
 * Part of the sequencer screen that builds the editing context menus and carries out the edits
 * they offer on the song grid. These edits cover effector lanes, filters, adding channels, and
 * copying, cutting and pasting areas. It also handles the per-frame input of the trigger-FX
 * editing mode: starting playback, mouse hit-testing of FX rows inside a slice, cursor movement,
 * and the tap-or-hold P/I/T/V gestures. It reads and writes the slice-level FX lists through a few
 * helpers. State shared across these methods includes CursX, CursY, cursXSubPos, TriggerFxYCursor,
 * the SelectStart/SelectEnd area and CopyBuffer. Menus are pushed with ScreenManager.AddScreen,
 * and most edits close them with RemoveAllMenus and then call StoreUndo once the song has been
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selbevex.AudioEngine;
using selbevex.AudioEngine.Effects.Effectors;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace selbevex.Screens
{
    public partial class SequencerScreen : IInputableScreen
    {
        /// <summary>
        /// Lists the parameters of the channel's effector named by effector, one menu item each.
        /// Picking one makes it the active lane and effector. Unlike the other menus here, the
        /// items use CloseAllOnAction rather than CloseOnAction.
        /// </summary>
        public void OpenSetActiveLaneLaneMenu(SelbevexCoreGame game, SongData.Channel channel,
            StateAwareInputState inputState, string effector)
        {
            // First throws InvalidOperationException when the channel has no effector entry with
            // this name, so the menu is only valid for effectors already on the channel.
            EffectorManager.EffectorParam[] effectorParams = channel
                .Effectors
                .First(p => p.EffectorName == effector)
                .Effector
                .GetParams();
            ContextMenu cm = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                MacStyle = true,
                Position = CursorPosition(inputState),
                ContextMenuItems = effectorParams
                    .Select((l, index) => new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = l.Name, Action = () =>
                        {
                            // index is the item's position in the GetParams array, so ActiveLane
                            // numbers lanes in parameter order, e.g. the third parameter gives
                            // lane 2.
                            channel.ActiveLane = index;
                            channel.ActiveEffector = effector;
                        },
                        CloseAllOnAction = true
                    }).ToList()
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Offers every FilterDo value in Enum.GetValues order. isRed decides whether the pick goes
        /// to RedFilter or BlueFilter. Each lambda captures its own x, so each item assigns its own
        /// filter value.
        /// </summary>
        public void OpenSetFilterMenu(SelbevexCoreGame game, SongData.Channel channel, bool isRed,
            StateAwareInputState inputState)
        {
            ContextMenu cm = new ContextMenu(assets,
                new ContextMenu.ContextMenuModel
                {
                    Position = CursorPosition(inputState),
                    ContextMenuItems =
                        ((FilterDo[]) Enum.GetValues(typeof(FilterDo))).ToList().Select(x =>
                            new ContextMenu.ContextMenuModel.MenuItem
                            {
                                Text = x.ToString(), Action = () =>
                                {
                                    if (isRed)
                                    {
                                        channel.RedFilter = x;
                                    }
                                    else
                                    {
                                        channel.BlueFilter = x;
                                    }
                                },
                                CloseOnAction = true
                            }).ToList(),
                });
            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Resolves the channel through the lane holder at that index. An index outside LaneHolders
        /// throws before any menu is shown.
        /// </summary>
        public void OpenSetFilterMenu(SelbevexCoreGame game, int channel, bool isRed, StateAwareInputState inputState)
        {
            OpenSetFilterMenu(game, game.MasterSong.LaneHolders[channel].Channel, isRed, inputState);
        }

        /// <summary>
        /// First level of a two-step add-channel menu. DistinctBy keeps the first pack entry per
        /// ChannelType, and the null type is dropped after de-duplication. Picking a type opens
        /// OpenAddChannelSubPackMenu for it.
        /// </summary>
        public void OpenAddChannelMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            ContextMenu cm = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = game.NGPackStorage.ChannelTypes.DistinctBy(x => x.ChannelType)
                    .Where(x => x.ChannelType != null).Select(
                        ctt =>
                            new ContextMenu.ContextMenuModel.MenuItem
                            {
                                Text = ctt.ChannelType, Action = () => { OpenAddChannelSubPackMenu(game, ctt.ChannelType, inputState); },
                                CloseOnAction = true
                            }).ToList()
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Second level: one item per pack of the chosen type, sorted by PrettyNameName. Each
        /// item's label is the text before the first '/', trimmed, so "Drums / Kit" shows as
        /// "Drums".
        /// </summary>
        private void OpenAddChannelSubPackMenu(SelbevexCoreGame game, string packType, StateAwareInputState inputState)
        {
            List<ContextMenu.ContextMenuModel.MenuItem> items = new List<ContextMenu.ContextMenuModel.MenuItem>();
            // pos is computed once when the menu opens and is captured by every item. With
            // existing Positions 0, 1 and 4 it is 5, placing the new channel after the highest
            // position; with no channels it is 0.
            int pos = 0;
            if (game.MasterSong.Channels != null && game.MasterSong.Channels.Count > 0)
            {
                pos = game.MasterSong.Channels.Max(p => p.Position) + 1;
            }

            foreach (var lp in game.NGPackStorage.ChannelTypes.Where(t => t.ChannelType == packType)
                .OrderBy(x => x.PrettyNameName))
            {
                items.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = lp.PrettyNameName.Split('/').First().Trim(),
                    Action = () =>
                    {
                        // a channel of the chosen pack, after the last one (as NewTemplateMenu makes them)
                        game.MasterSong.Channels.Add(new SongData.Channel()
                        {
                            BlueFilter = FilterDo.LowPass,
                            RedFilter = FilterDo.RateCrush,
                            ChannelFormat = lp.Name,
                            Position = pos,
                            Id = Guid.NewGuid()
                        });
                        // After adding, the cursor jumps to column 0 of the last lane, where the
                        // new channel's lane is expected to appear.
                        CursX = 0;
                        CursY = game.MasterSong.GetLanes().Count - 1;
                    },
                    CloseOnAction = true
                });
            }

            ContextMenu cm = new ContextMenu(assets,
                new ContextMenu.ContextMenuModel {Position = CursorPosition(inputState), ContextMenuItems = items});
            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Copy menu. "Copy area" only fills CopyBuffer and leaves the song unchanged. "Cut area
        /// and collapse" passes noCut false, so the area is copied before it is removed.
        /// </summary>
        private void OpenCopyMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            ContextMenu cm = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
                {
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Quick Copy and Duplicate Area",
                        Action = () => CopyAndPaste(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Copy area",
                        Action = () => CopyBuffer = songUtilities
                            .MakeCopyBuffer(game.MasterSong, (int) SelectStart.X, (int) SelectEnd.X,
                                (int) SelectStart.Y, (int) SelectEnd.Y),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Cut area",
                        Action = () => Cut(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Cut area and collapse",
                        Action = () => CutAndCollapse(game, false),
                        CloseOnAction = true
                    }
                }
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Removes the selected columns on the selected rows and closes the gap by shifting later
        /// blocks left. With noCut false it first copies the selection into CopyBuffer.
        /// </summary>
        public void CutAndCollapse(SelbevexCoreGame game, bool noCut = false)
        {
            // DoSongEnd runs before the loops below read SongLength.
            game.MasterSong.DoSongEnd();
            if (!noCut)
                CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int) SelectStart.X, (int) SelectEnd.X,
                    (int) SelectStart.Y, (int) SelectEnd.Y);


            // Inclusive width of the selection: SelectStart.X 2 and SelectEnd.X 4 give 3 columns.
            int difference = (int) (SelectEnd.X - SelectStart.X) + 1;

            ClearArea(game);

            // Columns are walked in ascending order because blocks move left. With a width of 3,
            // column 5 goes to 2, then 6 to 3, so each destination is either cleared or already
            // moved out.
            for (int y = (int) SelectStart.Y; y <= SelectEnd.Y; y++)
            {
                for (int x = (int) SelectEnd.X + 1; x < game.MasterSong.SongLength; x++)
                {
                    game.MasterSong.MoveBlock(x, y, x - difference, y);
                }
            }
        }

        /// <summary>
        /// Only fills CopyBuffer from the selection, so no undo step is recorded.
        /// </summary>
        public void Copy(SelbevexCoreGame game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int) SelectStart.X, (int) SelectEnd.X,
                (int) SelectStart.Y, (int) SelectEnd.Y);

            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Copies the selection, then clears it through songUtilities. The undo snapshot is taken
        /// after the change.
        /// </summary>
        public void Cut(SelbevexCoreGame game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int) SelectStart.X, (int) SelectEnd.X,
                (int) SelectStart.Y, (int) SelectEnd.Y);
            songUtilities.ClearArea(game.MasterSong, (int) SelectStart.X, (int) SelectEnd.X, (int) SelectStart.Y,
                (int) SelectEnd.Y);

            ScreenManager.RemoveAllMenus();
            StoreUndo(game);
        }

        /// <summary>
        /// Duplicates the selection in one step: it is copied and then pasted at the cursor column,
        /// keeping the selection's top row.
        /// </summary>
        private void CopyAndPaste(SelbevexCoreGame game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong, (int) SelectStart.X, (int) SelectEnd.X,
                (int) SelectStart.Y, (int) SelectEnd.Y);

            // The song is passed by ref, so PasteOverwrite may replace game.MasterSong itself.
            songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, CursX, (int) SelectStart.Y);

            ScreenManager.RemoveAllMenus();
            StoreUndo(game);
        }

        /// <summary>
        /// Menu for deleting at the cursor and for the two paste modes.
        /// </summary>
        private void OpenPasteMenu(SelbevexCoreGame game, StateAwareInputState inputState)
        {
            ContextMenu cm = new ContextMenu(assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>()
                {
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Quick Delete Block",
                        Action = () => ClearCurrentBlock(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Quick Delete Slice",
                        Action = () => ClearCurrentSlice(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Paste Overwrite",
                        Action = () => Paste(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem()
                    {
                        Text = "Paste Insert",
                        Action = () => PasteInsert(game),
                        CloseOnAction = true
                    }
                }
            });

            ScreenManager.AddScreen(cm);
        }


        /// <summary>
        /// Empties the whole block under the cursor in the current channel.
        /// </summary>
        public void ClearCurrentBlock(SelbevexCoreGame game)
        {
            game.MasterSong.SafeSetBlock(CursX, currentChannel, null);
            ScreenManager.RemoveAllMenus();
            StoreUndo(game);
        }

        /// <summary>
        /// Clears only the block's Loop and Pack and writes the block back, so its other data
        /// stays. With no block there it returns without closing menus or recording undo.
        /// </summary>
        public void ClearCurrentSlice(SelbevexCoreGame game)
        {
            SongData.BlockData blockData = game.MasterSong.SafeGetBlock(CursX, currentChannel);
            if (blockData == null)
                return;
            blockData.Loop = null;
            blockData.Pack = null;
            game.MasterSong.SafeSetBlock(CursX, currentChannel, blockData);
            ScreenManager.RemoveAllMenus();

            StoreUndo(game);
        }

        /// <summary>
        /// Overwrites blocks starting at the cursor column. The row comes from the buffer's
        /// Source.Y, so pasted data stays on the rows it was copied from. A missing buffer shows an
        /// alert and closes the menus instead.
        /// </summary>
        public void Paste(SelbevexCoreGame game)
        {
            if (CopyBuffer == null)
            {
                game.EZSetAlert("No copy Buffer", "Copy an area to paste", AlertTypes.exclamation);
                ScreenManager.RemoveAllMenus();
                return;
            }

            songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, CursX, (int) CopyBuffer.Source.Y);

            StoreUndo(game);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Opens a gap as wide as the selection at SelectStart.X and pastes the buffer into it.
        /// With noPaste true it only opens the gap and does not need a buffer.
        /// </summary>
        public void PasteInsert(SelbevexCoreGame game, bool noPaste = false)
        {
            if (CopyBuffer == null && !noPaste)
            {
                game.EZSetAlert("No copy Buffer", "Copy an area to paste", AlertTypes.exclamation);
                ScreenManager.RemoveAllMenus();
                return;
            }

            game.MasterSong.DoSongEnd();
            // The gap width comes from the selection, not from the buffer's size.
            int difference = (int) (SelectEnd.X - SelectStart.X) + 1;
            for (int y = (int) SelectStart.Y; y <= SelectEnd.Y; y++)
            {
                // Walks from SongLength down to SelectStart.X because blocks move right. Going
                // upward would overwrite blocks not yet moved. With selection 2..3 and SongLength
                // 6, column 6 goes to 8, 5 to 7, and so on down to 2 to 4.
                for (int x = game.MasterSong.SongLength;
                    x >= (int) SelectStart.X;
                    x--)
                {
                    game.MasterSong.MoveBlock(x, y, x + difference, y);
                }
            }

            // The selection's old contents were moved right, and the now-duplicated cells are
            // cleared before the paste fills them.
            ClearArea(game);
            if (!noPaste)
                songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, (int) SelectStart.X,
                    (int) CopyBuffer.Source.Y);

            StoreUndo(game);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Start or Space begins playback from the cursor column unless the song has no length or
        /// no channels. In those cases it shows an alert and stays in the current mode.
        /// </summary>
        public void HandlePlayBack(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonJustPressed(new ComboInput()
                {GamePadButton = Buttons.Start, Key = Keys.Space}))
            {
                game.MasterSong.DoSongEnd();
                if (game.MasterSong.SongLength == 0)
                {
                    game.EZSetAlert("Cannot play", "Song is empty", AlertTypes.exclamation);
                    return;
                }

                if (game.MasterSong.Channels.Count == 0)
                {
                    game.EZSetAlert("Cannot play", "There are no channels", AlertTypes.exclamation);
                    return;
                }

                game.PlaySong(CursX);
                // Saves the current mode so playback can return to it. The switch is asked for
                // through RequestedMode rather than by assigning Mode.
                RevertMode = this.Mode;
                RequestedMode = SequencerMode.PlayBack;
            }
        }

        /// <summary>
        /// Per-frame input for trigger-FX editing. It always returns false. The layout values
        /// mirror the drawn grid: hoffset is the scaled channel-header width, voffset the lane
        /// height, div the gap between lanes and hpixels the width of one column.
        /// </summary>
        public bool UpdateInputTriggerFx(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            HandlePlayBack(gameTime, game, inputState);
            UpdateInputQuarterCursorPos(game, inputState);
            mousePos = inputState.CurrentState.MouseStatePosition;
            float hoffset = channelHeaderWidth * limitedVerticalZoom;
            MouseMode = inputState.MouseActive;
            float voffset = channelHeight * VerticalZoom;
            int div = 4;
            float hpixels = (sliceWidth * HorizontalZoom);

            // Ctrl shortcuts return at once, so the rest of the frame is skipped. In particular
            // Ctrl+V does not also arm the plain-V volume gesture. Ctrl+F only returns when the
            // slice under the cursor has FX; otherwise handling continues.
            if (inputState.IsKeyboardKeyDown(Keys.LeftControl))
            {
                if (inputState.IsKeyboardKeyJustPressed(Keys.X))
                {
                    CopyTriggerFXArea(game);
                    ClearTriggerFXInArea(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.C))
                {
                    CopyTriggerFXArea(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.V))
                {
                    PasteTriggerFXArea(game);
                    return false;
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.F))
                {
                    SongData.BlockData blockData = game.MasterSong.SafeGetBlock(CursX, currentChannel);
                    SongData.SliceModel sm = null;
                    if (blockData != null)
                    {
                        // Each block has quarter slices indexed by cursXSubPos, 0 to 3.
                        sm = blockData.SliceModel[cursXSubPos];
                    }

                    if (sm?.TriggerFx != null && sm.TriggerFx.Count > 0)
                    {
                        ExpandTriggerFXInArea(game, sm.TriggerFx);
                        return false;
                    }
                }
            }

            // Mouse hit-testing runs only while the mouse is active and the pointer is over the
            // grid, to the right of the channel headers and below the header band.
            if (MouseMode)
            {
                if (mousePos.X > hoffset && mousePos.Y > headerSize)
                {
                    // A left press starts a drag and a release ends it. Both take the cursor from
                    // the click, including the quarter position under the mouse.
                    if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                    {
                        if (!dragAreaMode)
                        {
                            yposFromAClick = true;
                            xposFromAClick = true;
                            cursXSubPos = MouseCursXSub;
                            dragAreaMode = true;
                            System.Diagnostics.Debug.WriteLine("drag mode started");
                        }
                    }

                    if (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse) && dragAreaMode)
                    {
                        yposFromAClick = true;
                        xposFromAClick = true;
                        cursXSubPos = MouseCursXSub;
                        dragAreaMode = false;
                        System.Diagnostics.Debug.WriteLine("drag mode ended");
                    }

                    // Converts the pointer to a column and quarter. With hpixels 40 and a relative
                    // x of 130, column 3 has a remainder of 10, which is 0.25 of the column, 1.0
                    // after scaling by 4, and quarter 1. The scroll offset then turns the screen
                    // column into a song column.
                    Vector2 mousePosModified = (mousePos - new Vector2(hoffset, headerSize));
                    int cursXTemp = (int) Math.Floor(mousePosModified.X / (hpixels));
                    MouseCursX = cursXTemp + XScrollOffset;

                    float d2 = mousePosModified.X % hpixels;

                    float per1 = d2 / hpixels;
                    float per2 = per1 * 4;
                    double per3 = Math.Floor(per2);

                    MouseCursXSub = (int) per3;

                    // Hit-testing uses the lane at the keyboard row CursY, not a row derived from
                    // the mouse's y position.
                    SongData.BlockData blockData = game.MasterSong.SafeGetBlock(MouseCursX,
                        game.MasterSong.LaneHolders[CursY].Channel);
                    int miniBlockHeight = (int) voffset;

                    int yOffsetIfFound = 0;
                    if (blockData != null && MouseCursXSub > -1 && MouseCursXSub < 4)
                    {
                        SongData.SliceModel sm = blockData.SliceModel[MouseCursXSub];
                        // 999 means no FX row was hit. Rows 0 to Count-1 split the lane height
                        // evenly, and row Count is an 8-pixel strip at the lane bottom for
                        // appending. Example: voffset 60 with 3 FX gives rows 20 pixels tall at 0,
                        // 20 and 40, and the strip at 56. Testing from the top index down lets the
                        // strip win where it overlaps the last row. With no FX, row 0 covers the
                        // whole lane.
                        MouseTriggerFxYCursor = 999;
                        for (int i = sm.TriggerFx.Count; i >= 0; i--)
                        {
                            if (MouseTriggerFxYCursor == 999)
                            {
                                if (sm.TriggerFx != null && sm.TriggerFx.Count > 0)
                                {
                                    miniBlockHeight = (int) (voffset / sm.TriggerFx.Count);

                                    yOffsetIfFound = miniBlockHeight * i;
                                }

                                if (i == sm.TriggerFx.Count && sm.TriggerFx.Count > 0)
                                {
                                    miniBlockHeight = 8;
                                    yOffsetIfFound = (int) (voffset + div - 8);
                                }

                                // The rectangle matches one quarter slice: header, column and
                                // quarter offsets plus 1 pixel horizontally, and a width of
                                // (hpixels-2)/4. Vertically it sits at the lane's row plus the FX
                                // row offset.
                                cursorRectangle = new Rectangle(
                                    (int) (hoffset +
                                           ((MouseCursX - XScrollOffset) * hpixels) +
                                           (int) (MouseCursXSub * (hpixels / 4)) + 1),

                                    (int) (headerSize + ((CursY - YScrollOffset) * (voffset + div)) +
                                           yOffsetIfFound),
                                    (int) ((hpixels - 2) / 4),
                                    miniBlockHeight
                                );

                                if (cursorRectangle.Contains(mousePos))
                                {
                                    MouseTriggerFxYCursor = i;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // -1 marks the pointer as outside the grid.
                    MouseCursX = -1;
                }
            }

            drawMouseCursor = inputState.MouseActive;

            UpdateMixerInput(game, inputState);

            // Pressing A, LeftShift or the left mouse button starts counting held frames from the
            // current automation position.
            if (inputState.IsComboButtonJustPressed(new ComboInput()
                {GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse}))
            {
                initialAutomationSelectStart = CurrentAutomationPos;
                automationSelectHold = 0;
            }

            if (inputState.IsComboButtonDown(new ComboInput()
                {GamePadButton = Buttons.A, Key = Keys.LeftShift, MouseButton = MouseButtons.LeftMouse}))
            {
                automationSelectHold++;
                // After 30 held frames the start is anchored at the press position. From then on
                // the end follows the cursor with VirtualizedX advanced by one.
                if (automationSelectHold == 30)
                {
                    xAutomationSelectStart = initialAutomationSelectStart;
                }

                if (automationSelectHold > 30)
                {
                    xAutomationSelectEnd = CurrentAutomationPos;
                    xAutomationSelectEnd.VirtualizedX++;
                }
            }

            // A right click, or a left release after a short hold of 1 to 9 frames, moves the
            // cursor and FX row to the mouse position. Only the short left click drops the
            // automation selection start; a right click keeps it.
            if (MouseMode && (inputState.IsMouseButtonJustPressed(MouseButtons.RightMouse) ||
                              (!inputState.IsMouseButtonDown(MouseButtons.LeftMouse) && automationSelectHold > 0 &&
                               automationSelectHold < 10)))
            {
                yposFromAClick = true;
                xposFromAClick = true;
                cursXSubPos = MouseCursXSub;
                TriggerFxYCursor = MouseTriggerFxYCursor;
                automationSelectHold = 0;
                if (!inputState.IsMouseButtonJustPressed(MouseButtons.RightMouse))
                {
                    xAutomationSelectStart = null;
                }
            }
            else
            {
                // While dragging, the cursor keeps following the mouse each frame.
                if (dragAreaMode && MouseMode)
                {
                    yposFromAClick = true;
                    xposFromAClick = true;
                    cursXSubPos = MouseCursXSub;
                }
            }

            // Arrow navigation is skipped while any P/I/T/V gesture is held, because in the pitch
            // gesture Up and Down change the pitch instead.
            if (!wantToGoIntoPitch && !wantToGoIntoSlice && !wantToGoIntoTime && !wantToGoIntoVolume)
            {
                if (inputState.CursorUp)
                {
                    SongData.BlockData blockD = game.MasterSong.SafeGetBlock(CursX, currentChannel);
                    // Moving up steps through FX rows. Leaving row 0, or a slot without an FX
                    // list, moves to the previous lane at row 0.
                    TriggerFxYCursor--;

                    if (blockD == null || blockD.SliceModel == null ||
                        blockD.SliceModel[cursXSubPos] == null ||
                        blockD.SliceModel[cursXSubPos].TriggerFx == null || TriggerFxYCursor < 0)
                    {
                        TriggerFxYCursor = 0;
                        CursY--;
                    }
                }

                if (inputState.CursorDown)
                {
                    SongData.BlockData blockD = game.MasterSong.SafeGetBlock(CursX, currentChannel);

                    // Rows 0 to Count are reachable, the last being the append slot. With 2 FX the
                    // cursor can reach row 2, and pressing down again goes to the next lane at row
                    // 0.
                    TriggerFxYCursor++;
                    if (blockD == null || blockD.SliceModel[cursXSubPos].TriggerFx == null ||
                        TriggerFxYCursor > blockD.SliceModel[cursXSubPos].TriggerFx.Count)
                    {
                        TriggerFxYCursor = 0;
                        CursY++;
                    }
                }
            }

            // Scrolling moves view and cursor together so the cursor keeps its screen spot. Only
            // the offsets are clamped at 0 here, not the cursor.
            if (inputState.ScrollLeft)
            {
                XScrollOffset--;
                CursX--;
            }

            if (inputState.ScrollRight)
            {
                XScrollOffset++;
                CursX++;
            }

            if (inputState.ScrollDown)
            {
                YScrollOffset++;
                CursY++;
            }

            if (inputState.ScrollUp)
            {
                YScrollOffset--;
                CursY--;
            }

            if (XScrollOffset < 0)
                XScrollOffset = 0;
            if (YScrollOffset < 0)
                YScrollOffset = 0;

            // Computed after all cursor changes above, so any menu opened below appears at the
            // updated cursor.
            Rectangle cursorRect = GetAutomationCursorRect(CursX, cursXSubPos, CursY, hoffset, hpixels,
                voffset, div);

            //Pitch
            if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.P}))
            {
                // Pressing a gesture key arms it. The want flag means the key is held, and the can
                // flag means releasing it should open the matching menu.
                wantToGoIntoPitch = true;
                canGoIntoPitch = true;
            }

            //Slice
            if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.I}))
            {
                wantToGoIntoSlice = true;
                canGoIntoSlice = true;
            }

            //Time
            if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.T}))
            {
                wantToGoIntoTime = true;
                canGoIntoTime = true;
            }

            //Volume
            if (inputState.IsComboButtonJustPressed(new ComboInput() {Key = Keys.V}))
            {
                wantToGoIntoVolume = true;
                canGoIntoVolume = true;
            }


            if (wantToGoIntoPitch)
            {
                if (inputState.IsKeyboardKeyJustPressed(Keys.Up))
                {
                    // Adjusting pitch with Up or Down while P is held cancels the menu on release.
                    // A tap of P opens the menu, while holding P with arrows edits in place.
                    canGoIntoPitch = false;
                    SetPitchShiftAtCurrentPosition(game, 1);
                }

                if (inputState.IsKeyboardKeyJustPressed(Keys.Down))
                {
                    canGoIntoPitch = false;
                    SetPitchShiftAtCurrentPosition(game, -1);
                }
            }

            if (inputState.IsComboButtonJustReleased(new ComboInput() {Key = Keys.P}))
            {
                if (canGoIntoPitch)
                {
                    // The pitch menu gets the block under the cursor only when CursY is above 0;
                    // otherwise it gets null.
                    SongData.BlockData blockD = null;
                    if (CursY > 0)
                    {
                        blockD = game.MasterSong.SafeGetBlock(CursX, currentChannel);
                    }

                    OpenTriggerFxPitchMenu(game, cursorRect, blockD);
                }

                wantToGoIntoPitch = false;
                canGoIntoPitch = false;
            }

            if (inputState.IsComboButtonJustReleased(new ComboInput() {Key = Keys.I}))
            {
                if (canGoIntoSlice)
                {
                    OpenTriggerFxSliceMenu(game, cursorRect);
                }

                wantToGoIntoSlice = false;
                canGoIntoSlice = false;
            }

            if (inputState.IsComboButtonJustReleased(new ComboInput() {Key = Keys.T}))
            {
                if (canGoIntoTime)
                {
                    OpenTriggerFxTimeMenu(game, cursorRect);
                }

                wantToGoIntoTime = false;
                canGoIntoTime = false;
            }

            if (inputState.IsComboButtonJustReleased(new ComboInput() {Key = Keys.V}))
            {
                if (canGoIntoVolume)
                {
                    OpenTriggerFxVolumeMenu(game, cursorRect);
                }

                wantToGoIntoVolume = false;
                canGoIntoVolume = false;
            }

            // Opens the FX type menu at the cursor. A right click has already moved the cursor to
            // the clicked slot earlier in this frame, so the menu targets that slot.
            if (inputState.IsComboButtonJustPressed(new ComboInput()
                {GamePadButton = Buttons.Y, MouseButton = MouseButtons.RightMouse, Key = Keys.Enter}))
            {
                OpenFxTypeMenu(game, cursorRect);
            }

            return false;
        }

        /// <summary>
        /// Encodes a signed pitch as an FX entry and writes it at the cursor slot.
        /// </summary>
        private void InsertPitch(SelbevexCoreGame game, int pitch)
        {
            SongData.TriggerFXData f = GetFXDataForPitch(pitch);
            SetFXAtCurrentPosition(game, f.Id, f.Param);
            StoreUndo(game);
        }

        /// <summary>
        /// Writes an FX entry with Id 3 carrying the given bpm value.
        /// </summary>
        private void InsertPitchNative(SelbevexCoreGame game, int nativeBpm)
        {
            SetFXAtCurrentPosition(game, 3, nativeBpm);
            StoreUndo(game);
        }

        /// <summary>
        /// The sign is kept in Id and the magnitude in Param: -3 gives Id 0 and Param 3, 5 gives Id
        /// 1 and Param 5, and 0 gives Id 0 and Param 0.
        /// </summary>
        private SongData.TriggerFXData GetFXDataForPitch(int pitch)
        {
            SongData.TriggerFXData f;
            if (pitch <= 0)
            {
                f = new SongData.TriggerFXData()
                {
                    Id = 0,
                    Param = Math.Abs(pitch)
                };
            }
            else
            {
                f = new SongData.TriggerFXData()
                {
                    Id = 1,
                    Param = Math.Abs(pitch)
                };
            }

            return f;
        }

        /// <summary>
        /// Writes one FX entry into the slot at the cursor column, quarter and FX row. A missing
        /// block is created and stored first; an existing one is marked dirty.
        /// </summary>
        private void SetFXAtCurrentPosition(SelbevexCoreGame game, int id, int param)
        {
            SongData.BlockData blockData = game.MasterSong.SafeGetBlock(CursX, currentChannelForceChannel);
            if (blockData == null)
            {
                blockData = new SongData.BlockData();
                game.MasterSong.SafeSetBlock(CursX, CursY, blockData);
            }
            else
            {
                blockData.IsDirty = true;
            }


            SongData.SliceModel sliceModel = blockData.SliceModel[cursXSubPos];
            // When the FX row indexes an existing entry, that entry is replaced; otherwise the new
            // one is appended. With 2 entries, row 1 replaces the second and row 2 adds a third.
            bool contains = sliceModel.TriggerFx.Count() > TriggerFxYCursor;
            if (contains)
            {
                sliceModel.TriggerFx[TriggerFxYCursor] = new SongData.TriggerFXData()
                {
                    Id = id,
                    Param = param
                };
            }
            else
            {
                sliceModel.TriggerFx.Add(new SongData.TriggerFXData()
                {
                    Id = id,
                    Param = param
                });
            }


            StoreUndo(game);
        }

        /// <summary>
        /// Changes the first pitch entry (Id 0 or 1) in the cursor slot by param, or appends a new
        /// pitch entry of param if there is none.
        /// </summary>
        private void SetPitchShiftAtCurrentPosition(SelbevexCoreGame game, int param)
        {
            SongData.BlockData blockData = game.MasterSong.SafeGetBlock(CursX, currentChannelForceChannel);
            if (blockData == null)
            {
                blockData = new SongData.BlockData();
                game.MasterSong.SafeSetBlock(CursX, CursY, blockData);
            }
            else
            {
                blockData.IsDirty = true;
            }

            SongData.SliceModel sliceModel = blockData.SliceModel[cursXSubPos];
            if (sliceModel.TriggerFx.Any(tfx => tfx.Id == 0 || tfx.Id == 1))
            {
                SongData.TriggerFXData curr =
                    sliceModel.TriggerFx.FirstOrDefault(tfx =>
                        tfx.Id == 0 || tfx.Id == 1);

                // Decodes the entry to a signed value before adding. Id 0 with Param 1 is -1, and
                // adding +1 gives 0, which removes the entry. Id 1 with Param 2 plus 1 becomes Id
                // 1 with Param 3, replaced at the same list index.
                int newPitch = curr.Param;
                if (curr.Id == 0)
                {
                    newPitch = -newPitch;
                }

                newPitch += param;

                SongData.TriggerFXData nnew = GetFXDataForPitch(newPitch);
                if (newPitch == 0)
                {
                    sliceModel.TriggerFx.Remove(curr);
                }
                else
                {
                    sliceModel.TriggerFx[sliceModel.TriggerFx.IndexOf(curr)] = nnew;
                }
            }
            else
            {
                sliceModel.TriggerFx.Add(GetFXDataForPitch(param));
            }

            StoreUndo(game);
        }

        /// <summary>
        /// Removes the FX entry at the cursor's FX row. With no block it returns without recording
        /// undo. On the append row there is nothing to remove, but the block is still marked dirty
        /// and undo is stored.
        /// </summary>
        private void RemoveFXAtCurrentPosition(SelbevexCoreGame game)
        {
            SongData.BlockData blockData = game.MasterSong.SafeGetBlock(CursX, currentChannelForceChannel);
            if (blockData == null)
                return;
            blockData.IsDirty = true;
            SongData.SliceModel sliceModel = blockData.SliceModel[cursXSubPos];
            if (TriggerFxYCursor < sliceModel.TriggerFx.Count)
            {
                SongData.TriggerFXData fx = sliceModel.TriggerFx[TriggerFxYCursor];
                sliceModel.TriggerFx.Remove(fx);
            }

            StoreUndo(game);
        }
    }
}
