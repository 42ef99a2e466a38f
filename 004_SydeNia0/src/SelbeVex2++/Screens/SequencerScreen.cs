/*
 * Builds the context menus of a sequencer screen and the song edits those menus trigger. Each
 * Open...Menu method fills a list of MenuItem entries, wraps it in a ContextMenu placed at
 * CursorPosition, and pushes it with ScreenManager.AddScreen. The Action lambdas run later, when
 * an item is picked. The actions share the screen's state: the cursor CursX/CursY, the selection
 * corners SelectStart/SelectEnd, the automation selection, and CopyBuffer, which copy and cut fill
 * and paste reads. Actions that depend on SongLength call DoSongEnd first, and many close open
 * menus with ScreenManager.RemoveAllMenus. HandlePlayBack starts playback from the cursor column.
 */
using selbevex;
using BriroLin;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MoreLinq;
using NGPackStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorvezo.Screens
{
    public partial class SequencerScreen: IInputableScreen
    {
        /// <summary>
        /// Shows one item per entry in ATSManager.Tricks, labelled with its Name. Each Select
        /// lambda gets its own x, so picking an item passes that trick's Index to SetTrick.
        /// </summary>
        void OpenTrickMenu(Game1 game, StateAwareInputState inputState)
        {
            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = ATSManager.Tricks.Select(x => new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = x.Name,
                    Action = () => SetTrick(game, x.Index),
                    CloseOnAction = true
                }).ToList()
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Writes a trick speed and a start position into the current automation lane. It covers
        /// each virtualized column from AutomationSelectStart up to, but not including,
        /// AutomationSelectEnd, on the selection's start row only. The position advances per column
        /// and wraps at 512.
        /// </summary>
        void SetSpeed(Game1 game,int  argSpeed)
        {
            int speed = argSpeed;
            int pos = 0;
            int skip = 0;

            // Only speeds 1 and 2 set a step, 32 or 64. Any other speed, such as 4 or 256 from the
            // filter speed menu, leaves skip at 0, so every column gets position 0.
            switch (speed)
            {
                case 1:
                    skip = 32;
                    break;

                case 2:
                    skip = 64;
                    break;
            }

            for (var i = AutomationSelectStart.VirtualizedX; i< AutomationSelectEnd.VirtualizedX; i++ )
            {
                // Blocks are fetched by virtualized column, so a selection that spans several
                // blocks reaches each one in turn.
                var thisBlock = game.MasterSong.SafeGetBlockVirtualizedX(i, AutomationSelectStart.Y);

                // The automation entry is chosen by column modulo 4, so column 6 writes entry 2
                // and column 8 writes entry 0.
                thisBlock.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Pos = (short)pos;
                thisBlock.AutomationSystem[CurrentAutomationEdit].Automation[i % 4].TrickSystem.Speed = (short)speed;

                // VertexValid is cleared after each edit, so any code that checks the flag sees
                // that this lane changed.
                thisBlock.AutomationSystem[CurrentAutomationEdit].VertexValid = false;


                // Trace for speed 2 over ten columns: positions run 0, 64, 128 and on up to 448.
                // The next step reaches 512 and wraps to 0, so the ninth column gets 0 and the
                // tenth gets 64. Speed 1 covers sixteen columns before it wraps.
                pos += skip;
                if (pos >= 512)
                    pos = 0;
            }
        }

        /// <summary>
        /// A fixed menu of six selection edits. Each item closes its menu when picked. "Cut
        /// (Clear)" leaves empty cells behind, and "Cut (Collapse)" pulls later columns left over
        /// the gap.
        /// </summary>
        private void OpenMouseEditMenu(Game1 game, StateAwareInputState inputState)
        {
            ScreenManager.AddScreen(new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Cut (Clear)",
                        Action = () => Cut(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Cut (Collapse)",
                        Action = () => CutAndCollapse(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Copy",
                        Action = () => Copy(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Paste (Overwrite)",
                        Action = () => Paste(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Paste (Insert)",
                        Action = () => PasteInsert(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Clear Area",
                        Action = () => ClearArea(game),
                        CloseOnAction = true
                    },
                }
            }));

        }

        /// <summary>
        /// Block-level menu. When CursY is -1 the cursor is on no row, and the menu opens with no
        /// items.
        /// </summary>
        private void OpenLoopEditorMultiMenu(Game1 game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();

            if (CursY > -1)
            {
                // The Channels count check comes before the OrderedChannels index, so a CursY past
                // the last channel skips the insert item instead of indexing out of range.
                if (game.MasterSong.Channels.Count > CursY && game.MasterSong.OrderedChannels[CursY].IsMaster == false)
                {
                    // The block is read when the menu is built, not when the item is picked. The
                    // null-conditionals send nulls for Pack, Loop and Slice when the cell is
                    // empty.
                    var currentBlock = game.MasterSong.SafeGetBlock(CursX, CursY);
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Insert Menu",
                        Action = () => OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, currentBlock?.Pack, currentBlock?.Loop, currentBlock?.Slice, game),
                        CloseOnAction = true
                    });
                }

                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Quick Delete Block",
                    Action = () => ClearCurrentBlock(game),
                    CloseOnAction = true
                });

                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Quick Delete Slice",
                    Action = () => ClearCurrentSlice(game),
                    CloseOnAction = true
                });

                // Unlike the other items, Edit sets GoesToFurtherMenu rather than CloseOnAction,
                // and it opens OpenMouseEditMenu at the same cursor position.
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Edit",
                    Action = () => OpenMouseEditMenu(game, inputState),
                    GoesToFurtherMenu = true,
                });

                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = "Quick Copy and Duplicate",
                    Action = () => CopyAndPaste(game),
                    CloseOnAction = true
                });
            }
            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Uses the mouse position while the mouse is active. Otherwise it uses the cursorPosition
        /// field, so menus opened from keyboard or gamepad appear at the grid cursor.
        /// </summary>
        Vector2 CursorPosition(StateAwareInputState inputState)
        {
            if (inputState.MouseActive)
                return inputState.CurrentState.MouseState.Position.ToVector2();
            else
                return cursorPosition;
        }

        /// <summary>
        /// Channel-level menu. The items added depend on the cursor row, its channel's master flag
        /// and the channel count.
        /// </summary>
        private void OpenLoopEditorMenu(Game1 game, StateAwareInputState inputState)
        {
            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();

            if (CursY > -1)
            {
                // Same guard as the multi menu: the row must be within the channel count and must
                // not be a master channel.
                if (game.MasterSong.Channels.Count > CursY && game.MasterSong.OrderedChannels[CursY].IsMaster == false)
                {
                    var derp = game.MasterSong.SafeGetBlock(CursX, CursY);
                    menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Insert Menu",
                        Action = () => OpenInsertLoopScreen(game.MasterSong.OrderedChannels[CursY].ChannelFormat, derp?.Pack, derp?.Loop, derp?.Slice, game),
                        CloseOnAction = true
                    });
                }

                // This Clear Area item sets no CloseOnAction, unlike the other items in this menu.
                menuItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>() //Avaliable to any channel type
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Clear Area",
                        Action =()=> ClearArea(game)
                    }
                });

            }

            // Remove Channel needs a row at or past 0, at least one channel, and a non-master
            // channel on that row.
            if (CursY > -1 && game.MasterSong.Channels.Count > 0 && game.MasterSong.OrderedChannels[CursY].IsMaster == false)
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Remove Channel",
                    Action = () => { RemoveChannel(game); },
                    CloseOnAction = true

                });

            // Add Channel is always present, even when CursY is -1.
            menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem
            {
                Text = "Add Channel",
                Action = () => OpenAddChannelMenu(game, inputState),
                CloseOnAction = true
            });

            var orderedChannels = game.MasterSong.OrderedChannels;

            // CursY > 1 keeps rows 0 and 1 from ever offering Move Up. This is also the guarantee
            // MoveChannelUp relies on for its CursY - 1 index.
            if (CursY > 1 && game.MasterSong.OrderedChannels[CursY].IsMaster == false)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move Channel Up",
                    Action = () => MoveChannelUp(game),
                    CloseOnAction = true
                });

            }

            // Move Down needs a row that is neither the first nor the last, with neither this row
            // nor the one above it a master channel. With four channels, only rows 1 and 2 can
            // qualify.
            if (CursY > 0 && CursY < game.MasterSong.Channels.Count - 1 && game.MasterSong.OrderedChannels[CursY].IsMaster == false && game.MasterSong.OrderedChannels[CursY-1].IsMaster == false)
            {
                menuItems.Add(new ContextMenu.ContextMenuModel.MenuItem()
                {
                    Text = "Move Channel Down",
                    Action = () => MoveChannelDown(game),
                    CloseOnAction = true
                });

            }

            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });
            ScreenManager.AddScreen(cm);
        }


        /// <summary>
        /// Asks for confirmation first. OK runs ActuallyRemoveChannel, and Cancel only writes a
        /// debug line.
        /// </summary>
        void RemoveChannel(Game1 game)
        {
            ScreenManager.AddScreen(new DialogScreen(spriteBatch, game, new DialogScreen.DialogParams()
            {
                Title = "Really remove channel?",
                Body = "There is no undo for this action\r\nAre you really sure you want to remove it?",
                OkayAction = () => ActuallyRemoveChannel(game),
                CancelAction = () => System.Diagnostics.Debug.WriteLine("Cancel")
            }));
        }
        /// <summary>
        /// CursY is read when OK is pressed, not when the menu was built. The channel is found
        /// through OrderedChannels and removed from Channels by reference.
        /// </summary>
        void ActuallyRemoveChannel(Game1 game)
        {
            var channel = game.MasterSong.OrderedChannels[CursY];
            game.MasterSong.Channels.Remove(channel);

        }

        /// <summary>
        /// Exchanges the Position values of the channel at CursY and the one below it, then moves
        /// the cursor down so it stays on the moved channel. Example: positions 3 and 5 become 5
        /// and 3.
        /// </summary>
        private void MoveChannelDown(Game1 game)
        {
            var orderedChannels = game.MasterSong.OrderedChannels;

            if (CursY + 1 < orderedChannels.Count)
            {
                int channelCandidatePosition = orderedChannels[CursY].Position;
                int channelCandidateNewPosition = orderedChannels[CursY + 1].Position;
                // A second bound, against the raw Channels count, must also pass before anything
                // is swapped.
                if (CursY + 1 < game.MasterSong.Channels.Count())
                {
                    orderedChannels[CursY].Position = channelCandidateNewPosition;
                    orderedChannels[CursY + 1].Position = channelCandidatePosition;
                    CursY++;
                }
            }
        }

        /// <summary>
        /// Mirror of MoveChannelDown. There is no bounds check on CursY - 1 here, because the only
        /// caller's item is offered only when CursY &gt; 1.
        /// </summary>
        private void MoveChannelUp(Game1 game)
        {
            var orderedChannels = game.MasterSong.OrderedChannels;
            int channelCandidateNewPosition = orderedChannels[CursY - 1].Position;
            int channelCandidatePosition = orderedChannels[CursY].Position;
            // The swap is refused when the row above is a master channel, so nothing can move
            // above it.
            if (orderedChannels[CursY - 1].IsMaster == false)
            {
                orderedChannels[CursY - 1].Position = channelCandidatePosition;
                orderedChannels[CursY].Position = channelCandidateNewPosition;
                CursY--;
            }
            
        }

        /// <summary>
        /// The selection corners are truncated to int and passed in the order x start, x end, y
        /// start, y end.
        /// </summary>
        private void ClearArea(Game1 game)
        {
            songUtilities.ClearArea(game.MasterSong, (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
        }

        /// <summary>
        /// Nine speed choices from 1x to 256x, each passed to SetSpeed. These items set no
        /// CloseOnAction.
        /// </summary>
        private void OpenSetFilterSpeed(Game1 game, StateAwareInputState inputState)
        {
            var filterSpeeds = new List<FilterSpeed>
            {
                new FilterSpeed(1, "1x"),
                new FilterSpeed(2, "2x"),
                new FilterSpeed(4, "4x"),
                new FilterSpeed(8, "8x"),
                new FilterSpeed(16, "16x"),
                new FilterSpeed(32, "32x"),
                new FilterSpeed(64, "64x"),
                new FilterSpeed(128, "128x"),
                new FilterSpeed(256, "256x")
            };


            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = filterSpeeds.Select(x => new ContextMenu.ContextMenuModel.MenuItem
                {
                    Text = x.Text,
                    Action = () => SetSpeed(game, x.Speed)
                }).ToList()
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Lists every FilterDo value. isRed chooses whether the picked value goes to RedFilter or
        /// BlueFilter of the channel at index channel.
        /// </summary>
        private void OpenSetFilterMenu(Game1 game,int channel, bool isRed, StateAwareInputState inputState)
        {
                ContextMenu cm;
                
                    cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
                    {
                        Position = CursorPosition(inputState),
                        ContextMenuItems = ((FilterDo[])Enum.GetValues(typeof(FilterDo))).ToList().Select(x => new ContextMenu.ContextMenuModel.MenuItem
                        {
                            Text = x.ToString(),
                            Action = () =>
                            {
                                if (isRed)
                                    game.MasterSong.OrderedChannels[channel].RedFilter = x;
                                else
                                    game.MasterSong.OrderedChannels[channel].BlueFilter = x;
                            },
                            CloseOnAction = true
                        }).ToList()
                    });

                ScreenManager.AddScreen(cm);
            
        }



        /// <summary>
        /// Lists each distinct non-null ChannelType in pack storage. MoreLinq's DistinctBy keeps
        /// the first entry per type. Picking one opens the pack list for that type.
        /// </summary>
        private void OpenAddChannelMenu(Game1 game, StateAwareInputState inputState)
        {
            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems =
                    game.NGPackStorage.ChannelTypes.Where(x=> x.ChannelType != null).DistinctBy(x=> x.ChannelType).Select(ctt => new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = ctt.ChannelType,
                        Action = () =>
                        {
                            OpenAddChannelSubPackMenu(game, ctt.ChannelType, inputState);
                        },
                        CloseOnAction = true
                    }).ToList()
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Lists the packs of one channel type, sorted by PrettyNameName. Picking one appends a new
        /// channel.
        /// </summary>
        private void OpenAddChannelSubPackMenu(Game1 game, string packType, StateAwareInputState inputState)
        {

            var menuItems = new List<ContextMenu.ContextMenuModel.MenuItem>();

            // The new Position is one past the current highest, or 0 when there are no channels.
            // Example: positions 0, 1 and 4 give 5. It is computed once when the menu is built,
            // not when an item is picked.
            int pos = 0;
            if(game.MasterSong.Channels != null && game.MasterSong.Channels.Count > 0)
            {
                pos = game.MasterSong.Channels.Max(xx => xx.Position) + 1;
            }

            foreach (ChannelTypeModel packFormat in game.NGPackStorage.ChannelTypes
                .Where(x => x.ChannelType == packType)
                .OrderBy(x => x.PrettyNameName))
            {
                // The label is the text before the first '/' in PrettyNameName, trimmed. A name
                // with no '/' is used whole.
                menuItems.Add(
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = packFormat.PrettyNameName.Split('/').First().Trim(),
                        Action = () =>
                        {
                            // The new channel gets a fresh Guid, the pack's Guid, the precomputed
                            // position, the pack's SliceCount and -1.
                            game.MasterSong.Channels.Add(
                                new selbevex.SongData.Channel(Guid.NewGuid(), packFormat.Guid,pos, packFormat.SliceCount,
                                    -1));
                            // Moves the cursor to column 0 of the last ordered row.
                            CursX = 0;
                            CursY = game.MasterSong.OrderedChannels.Count - 1;
                        },
                        CloseOnAction = true
                    });
            }

            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = menuItems
            });

            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Selection copy and cut menu. "Copy area" assigns CopyBuffer directly and, unlike Copy,
        /// does not call RemoveAllMenus.
        /// </summary>
        private void OpenCopyMenu(Game1 game, StateAwareInputState inputState)
        {
            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Quick Copy and Duplicate Area",
                        Action = () => CopyAndPaste(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Copy area",
                        Action = () => CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong,
                            (int) SelectStart.X,(int) SelectEnd.X, (int) SelectStart.Y, (int) SelectEnd.Y),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Cut area",
                        Action =()=> Cut(game),
                        CloseOnAction = true,
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Cut area and collapse",
                        Action = () => CutAndCollapse(game),
                        CloseOnAction = true
                    }
                }
            });


            ScreenManager.AddScreen(cm);
        }

        /// <summary>
        /// Copies the selection, clears it, then shifts every later block in the selected rows left
        /// by the selection width to close the gap.
        /// </summary>
        private void CutAndCollapse(Game1 game)
        {
            // DoSongEnd runs first so the SongLength used as the loop bound matches the song's
            // current content.
            game.MasterSong.DoSongEnd();
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong,
                (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);

            // The width is inclusive, so selection columns 4 to 6 give sizeX 3.
            var sizeX = (int)(SelectEnd.X - SelectStart.X) + 1;

            ClearArea(game);
            for (int l = (int)SelectStart.Y; l <= SelectEnd.Y; l++)
            {
                // Columns are visited in ascending order, so each block lands on a column that is
                // already cleared or already moved. With sizeX 3, column 7 goes to 4, column 8 to
                // 5, and so on.
                for (int i = (int)SelectEnd.X+1; i < game.MasterSong.SongLength; i++)
                {
                    game.MasterSong.MoveBlock(i, l, i-sizeX, l);
                }
            }
            

        }
        
        /// <summary>
        /// Fills CopyBuffer from the selection without changing the song, then closes all menus.
        /// </summary>
        private void Copy(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong,
                (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Copies first, then clears, so the buffer keeps the content while the song keeps empty
        /// cells in its place.
        /// </summary>
        private void Cut(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong,
                (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            songUtilities.ClearArea(game.MasterSong,
                (int)SelectStart.X, (int)SelectEnd.X, (int)SelectStart.Y, (int)SelectEnd.Y);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Duplicates the selection: it copies it, then pastes it at the cursor column on the
        /// selection's top row.
        /// </summary>
        void CopyAndPaste(Game1 game)
        {
            CopyBuffer = songUtilities.MakeCopyBuffer(game.MasterSong,
                (int)SelectStart.X, (int) SelectEnd.X, (int) SelectStart.Y, (int) SelectEnd.Y);

            // MasterSong is passed by ref, so PasteOverwrite can assign a different song object to
            // the field.
            songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, CursX, (int) SelectStart.Y);
            ScreenManager.RemoveAllMenus();
        }

        private void OpenPasteMenu(Game1 game, StateAwareInputState inputState)
        {
            var cm = new ContextMenu(spriteBatch, assets, new ContextMenu.ContextMenuModel
            {
                Position = CursorPosition(inputState),
                ContextMenuItems = new List<ContextMenu.ContextMenuModel.MenuItem>
                {
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Quick Delete Block",
                        Action = () => ClearCurrentBlock(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Quick Delete Slice",
                        Action = () => ClearCurrentSlice(game),
                        CloseOnAction = true
                    },
                    new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Paste Overwrite",
                        Action = () => Paste(game),
                        CloseOnAction = true
                    },
                        new ContextMenu.ContextMenuModel.MenuItem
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
        /// Empties the cell under the cursor by storing null there.
        /// </summary>
        void ClearCurrentBlock(Game1 game)
        {
            game.MasterSong.SafeSetBlock(CursX, CursY, null);
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Keeps the block but clears its Loop and Pack. Slice and any other data stay, and the
        /// block is written back through SafeSetBlock.
        /// </summary>
        void ClearCurrentSlice(Game1 game)
        {
            var c = game.MasterSong.SafeGetBlock(CursX, CursY);
            if (c != null)
            {
                c.Loop = null;
                c.Pack = null;
                game.MasterSong.SafeSetBlock(CursX, CursY, c);
            }
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// With no buffer it shows an alert. Otherwise it pastes at the cursor column on the
        /// buffer's source row, so content returns to the rows it was copied from. Menus close
        /// either way.
        /// </summary>
        private void Paste(Game1 game)
        {
            if (CopyBuffer == null)
                game.EZSetAlert("No copy Buffer", "Copy an area to paste", AlertTypes.exclamation);
            else
                songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, CursX, (int) CopyBuffer.Source.Y);

            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Opens a gap by pushing blocks right, then pastes into it. The gap width comes from the
        /// current selection, not from the buffer.
        /// </summary>
        private void PasteInsert(Game1 game)
        {
            
            if (CopyBuffer == null)
                game.EZSetAlert("No copy Buffer", "Copy an area to paste", AlertTypes.exclamation);
            else
            {
                game.MasterSong.DoSongEnd();
                var sizeX = (int)(SelectEnd.X - SelectStart.X) + 1;

                // Columns are visited from SongLength down to SelectStart.X, so each block moves
                // into a column that has already been moved. Example: selection 2 to 3 gives sizeX
                // 2, and column 10 goes to 12, then 9 to 11, down to 2 to 4.
                for (var l = (int)SelectStart.Y; l <= SelectEnd.Y; l++)
                {
                    for (var i = game.MasterSong.SongLength; i >= (int) SelectStart.X; i--)
                        game.MasterSong.MoveBlock(i, l, i + sizeX, l);
                }
                // Clears the selection columns, which now form the gap, before pasting at
                // SelectStart.X on the buffer's source row.
                ClearArea(game);
           songUtilities.PasteOverwrite(ref game.MasterSong, CopyBuffer, (int) SelectStart.X, (int) CopyBuffer.Source.Y);

            }
            
            
            ScreenManager.RemoveAllMenus();
        }

        /// <summary>
        /// Start on a gamepad or Space on a keyboard starts playback. It refuses with an alert when
        /// the song is empty or has no channels.
        /// </summary>
        public void HandlePlayBack(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            if (inputState.IsComboButtonJustPressed(new ComboInput
            {
                GamePadButton = Buttons.Start,
                Key = Keys.Space
            }))
            {
                // SongLength is refreshed before the checks, so an edit made since the last
                // refresh is not reported as an empty song.
                game.MasterSong.DoSongEnd();

                if (game.MasterSong.SongLength == 0)
                    game.EZSetAlert("Cannot play", "Song is empty", AlertTypes.exclamation);
                else if (game.MasterSong.Channels.Count == 0)
                    game.EZSetAlert("Cannot play", "There are no channels", AlertTypes.exclamation);
                else
                {
                    // Playback starts at the cursor column, and the screen then requests PlayBack
                    // mode.
                    game.PlaySong(CursX);
                    RequestedMode = SequencerMode.PlayBack;
                }
            }
        }
    }
}
