/*
 * Assembles the sequencer's Edit menu and pushes it onto the screen manager. Open first calls
 * DoSongEnd on the master song, then fills one item list in order: a block chosen by the screen's
 * current Mode, then Undo and Redo, which are added in every mode. Enabled flags come from the
 * selection and undo state at the moment the menu is built, and each item's action calls back into
 * the SequencerScreen. The list is shown either as a context menu or as a full-screen menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using selbevex.AudioEngine.Effects;

namespace selbevex.Screens.Menus
{
    public class EditMenu
    {
        /// <summary>
        /// Builds and shows the menu in one call and returns nothing. The inSeq flag adds the Add
        /// Channel entry and forces the context-menu form, placed at the cursor instead of under
        /// the menu bar.
        /// </summary>
        public static void Open(SelbevexCoreGame game, SequencerScreen sequencerScreen, StateAwareInputState inputState, bool inSeq = false)
        {
            // This runs unconditionally before any menu state is read, so it happens each time the
            // Edit menu opens, whether or not an item is then chosen.
            game.MasterSong.DoSongEnd();
            // Mode is tested against three distinct values with separate ifs, so at most one mode
            // block adds items here; an unmatched mode leaves only Undo and Redo.
            var editModuleItems = new List<ContextMenu.ContextMenuModel.MenuItem>();
            if (sequencerScreen.Mode == SequencerMode.LoopEditor)
            {
                // The block is looked up now, from the cursor column and the channel of the lane
                // at row CursY, and may be null, which is why Pack, Loop and Slice are read
                // through ?. below. The lambdas read CursY again when they run, while songBlock
                // stays the value captured here.
                var songBlock = game.MasterSong.SafeGetBlock(sequencerScreen.CursX, game.MasterSong.LaneHolders[sequencerScreen.CursY].Channel);
                // A loop selection counts as present when SelectStart.X is not -1: X = 0 enables
                // the selection items, X = -1 greys them out.
                var selectionarea = sequencerScreen.SelectStart.X > -1;
                // Row 0 is labelled Insert Viz and every other row Loop Menu; both call
                // OpenInsertLoopScreen with identical arguments, so only the text differs.
                if (sequencerScreen.CursY > 0)
                {
                    editModuleItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                    {
                        new ContextMenu.ContextMenuModel.MenuItem
                            { Text = "Loop Menu", Action = () => { 
                                    sequencerScreen.OpenInsertLoopScreen(game.MasterSong.OrderedChannels[sequencerScreen.CursY].ChannelFormat,
                                        songBlock?.Pack, songBlock?.Loop, songBlock?.Slice, game); }, CloseOnAction = true }
                    });
                }
                else
                {
                    editModuleItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                    {
                        new ContextMenu.ContextMenuModel.MenuItem
                            { Text = "Insert Viz", Action = () => { 
                                    sequencerScreen.OpenInsertLoopScreen(game.MasterSong.OrderedChannels[sequencerScreen.CursY].ChannelFormat,
                                        songBlock?.Pack, songBlock?.Loop, songBlock?.Slice, game); }, CloseOnAction = true }
                    });
                }
                // Add Channel appears only when the menu was opened with inSeq set.
                if (inSeq == true)
                {
                    editModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem
                    {
                        Text = "Add Channel",
                        Action = () => { sequencerScreen.OpenAddChannelMenu(game, inputState); },
                        CloseOnAction = true
                    });
                }
                // The two entries without Text group their sub-items through ItemsArray. Every
                // entry here, the paste ones included, is gated on the loop selection alone. Cut -
                // Collapse passes false to CutAndCollapse while Collapse leaves that argument at
                // its default, and Insert Empty passes true to PasteInsert.
                editModuleItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                {
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Copy", Action = () => sequencerScreen.Copy(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ ItemsArray = new List<ContextMenu.ContextMenuModel.MenuItem>()
                        {
                            new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Cut - Clear", Action = () => sequencerScreen.Cut(game), CloseOnAction = true},
                            new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Cut - Collapse", Action = () => sequencerScreen.CutAndCollapse(game, false), CloseOnAction = true},
                            new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Collapse", Action = () => sequencerScreen.CutAndCollapse(game), CloseOnAction = true},

                        }
                    },
                    new ContextMenu.ContextMenuModel.MenuItem{ ItemsArray = new List<ContextMenu.ContextMenuModel.MenuItem>()
                        {
                            new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Paste - Overwrite", Action = () => sequencerScreen.Paste(game), CloseOnAction = true},
                            new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Paste - Insert", Action = () => sequencerScreen.PasteInsert(game), CloseOnAction = true},
                            new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Insert Empty", Action = () => sequencerScreen.PasteInsert(game, true), CloseOnAction = true},
                        }
                    },
                    new ContextMenu.ContextMenuModel.MenuItem{Enabled = selectionarea, Text = "Clear Area", Action = () => sequencerScreen.ClearArea(game), CloseOnAction = true}
                });
            }
            if (sequencerScreen.Mode == SequencerMode.AutomationEditor)
            {
                // Automation selection is tracked apart from the loop selection: both
                // AutomationSelectStart and AutomationSelectEnd must be set.
                var selectionarea = sequencerScreen.AutomationSelectStart != null && sequencerScreen.AutomationSelectEnd != null;
                // Entries with ActionWithPosition receive the clicked item's Rectangle and open a
                // further menu from it. The two Nudge entries share OpenTrickShiftSpeed and differ
                // only in the true (left) or false (right) flag. The blank entry does nothing.
                editModuleItems.AddRange(new List<ContextMenu.ContextMenuModel.MenuItem>()
                {
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Copy Automation", Action =  () => sequencerScreen.CopyAutomationArea(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Paste Automation", Action = () => sequencerScreen.PasteAutomationArea(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Clear Automation", Action = () => sequencerScreen.ClearAutomationArea(game), CloseOnAction = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = " ", Action = () => { } },//empty for spacing
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Select Trick", ActionWithPosition = (Rectangle r) => sequencerScreen.OpenTrickMenu(game, r), GoesToFurtherMenu = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Select Trick Speed", ActionWithPosition = (Rectangle r) => sequencerScreen.OpenSetFilterSpeed(game, r), GoesToFurtherMenu = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Nudge Trick Left", ActionWithPosition = (Rectangle r) => sequencerScreen.OpenTrickShiftSpeed(game, r, true), GoesToFurtherMenu = true},
                    new ContextMenu.ContextMenuModel.MenuItem{ Enabled = selectionarea, Text = "Nudge Trick Right", ActionWithPosition = (Rectangle r) => sequencerScreen.OpenTrickShiftSpeed(game, r, false), GoesToFurtherMenu = true}

                });
            }
            if (sequencerScreen.Mode == SequencerMode.TriggerFxEditor)
            {
                // Trigger-FX items come whole from the screen, so their enabling rules are set by
                // GetTriggerFxMenuItems.
                editModuleItems.AddRange(sequencerScreen.GetTriggerFxMenuItems(game));
            }
            // Undo and Redo compare UndoPointer with UndoBuffer: with three entries and the
            // pointer at 0 both are enabled; at 2 Redo is disabled, since 2 is not below 3 - 1; at
            // -1 Undo is disabled.
            editModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem{Enabled = sequencerScreen.UndoPointer > -1, Text = "Undo", Action = () => { sequencerScreen.Undo(game); }, CloseOnAction = true});
            editModuleItems.Add(new ContextMenu.ContextMenuModel.MenuItem{Enabled = sequencerScreen.UndoPointer < sequencerScreen.UndoBuffer.Count - 1, Text = "Redo", Action = () => { sequencerScreen.Redo(game); }, CloseOnAction = true});
            // The single | evaluates both sides, and either one picks the context menu: Mac menus
            // with mouse mode and a selected menu-bar entry, or inSeq. With inSeq the menu opens
            // at the cursor without Mac styling; otherwise it hangs from the selected entry, its
            // top at Y + Height.
            if ((SelbevexCoreGame.GameShortCut.UserSettings.MacMenus && sequencerScreen.MouseMode && sequencerScreen.SelectedMacMenu != null) | inSeq == true)
            {
                ScreenManager.AddScreen(new ContextMenu(game.Assets, new ContextMenu.ContextMenuModel() { ContextMenuItems = editModuleItems, Position = !inSeq ? new Vector2(sequencerScreen.SelectedMacMenuPos.X,
                                                                    sequencerScreen.SelectedMacMenuPos.Y + sequencerScreen.SelectedMacMenuPos.Height) : sequencerScreen.CursorPosition(inputState), MacStyle = !inSeq}));
            }
            else
            {
                // Every other case shows the same items as a full-screen menu.
                ScreenManager.AddScreen(new FullScreenMenu(game.Assets, new FullScreenMenu.MenuModel { MenuItems = editModuleItems }));
            }
        }
    }
}
