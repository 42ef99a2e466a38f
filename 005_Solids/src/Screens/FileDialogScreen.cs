/*
 * Runs a modal song browser that lists the local song library one folder at a time and lets the
 * user pick a song or folder with the mouse, cursor keys or gamepad, or type a file name. Draw
 * lays out the dialog and stores the button rectangles, the hovered row and the button focus, and
 * UpdateInput reads them, so hit tests use the layout from the most recent Draw. Typed characters
 * arrive through the window's TextInput event into a buffer and a control-key list, which
 * UpdateInput then merges into the text entry at the cursor. Confirming opens a folder by
 * rebuilding CurrentFiles, passes a song to SongOkayAction, or passes the folder plus the typed
 * name to FileNameOkayAction.
 */
using selbevex.Screens.Menus;
using Microsoft.Win32;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GPButton = Microsoft.Xna.Framework.Input.Buttons;
using KButton = Microsoft.Xna.Framework.Input.Keys;
using MButton = selbevex.Screens.MouseButtons;

namespace selbevex.Screens
{
    public class FileDialogScreen : IInputableScreen, IScreen
    {
        /// <summary>
        /// Text editing is wired up only when SongOkayAction is set: the dialog then subscribes to
        /// window text input and starts with the buttons unfocused, so the text box gets the focus
        /// outline. A starting file name puts the cursor at its end.
        /// </summary>
        public FileDialogScreen(SelbevexCoreGame game, FileDialogParams dialogParams)
        {
            icon_folder = game.NPC.ContentLoad(@"Interface\browserIcons\folder");
            icon_eee = game.NPC.ContentLoad(@"Interface\browserIcons\eee");

            assets = game.Assets;
            this.dialogParams = dialogParams;
            currentPath = dialogParams.Path;
            textEntry = dialogParams.StarterFileName ?? "";
            if (!string.IsNullOrWhiteSpace(textEntry))
            {
                cursorPos = textEntry.Length;
            }
            if (dialogParams.SongOkayAction is object)
            {
                buttonsActive = false;
                game.Window.TextInput += Window_TextInput;
            }
            CachedKeys = Enum.GetValues(typeof(KButton)).Cast<KButton>().ToList();
            previousKSState = Keyboard.GetState();
            RefreshFiles(currentPath, game);
        }

        /// <summary>
        /// Runs on the window's text event rather than inside UpdateInput, so it only queues input:
        /// printable characters go to keyBuffer, and control characters such as backspace or enter
        /// go to pressedCtrlKeys by their key. Nothing is queued unless the dialog parameters allow
        /// editing.
        /// </summary>
        private void Window_TextInput(object sender, TextInputEventArgs args)
        {
            if (dialogParams.CanEdit)
            {
                var special = args.Key;
                var character = args.Character;
                var basicString = character.ToString();
                if (!char.IsControl(character))
                {
                    keyBuffer += basicString;
                }
                else
                {
                    pressedCtrlKeys.Add(special);
                }
                System.Diagnostics.Debug.WriteLine($"{special} - {character}-> '{keyBuffer}' ({keyBuffer.Length})");
            }
        }


        public bool IsActive { get; set; }

        private bool noActive = false;
        /// <summary>
        /// Rebuilds CurrentFiles for the given folder. Matching is case-insensitive, and the empty
        /// path selects songs that have no folder. Newest songs come first. The list always starts
        /// with at least one folder entry, so CurrentFiles is never empty.
        /// </summary>
        public void RefreshFiles(string path, SelbevexCoreGame game)
        {
            // The library refresh starts on a background task and is not awaited, so the snapshot
            // on the next line is whatever LocalSongs holds at that moment.
            Task.Factory.StartNew(game.Library.RefreshLocal, TaskCreationOptions.LongRunning);
            var sd = game.Library.LocalSongs.ToList();

            currentPath = path;
            var newPathSet = sd.OrderByDescending(x => x.LastModified).Where(x => (path == "" && x.Folder == null) || (x.Folder != null && x.Folder.ToLower() == path.ToLower())).ToList();
            this.CurrentFiles = new List<SongData>();
            // At the root the four fixed category folders are listed first. Any other folder
            // instead gets a ".." entry whose Folder is empty, so opening it goes back to the
            // root.
            if (path == "" || path == "/" || path == "\\")
            {
                CurrentFiles.Add(new SongData { IsFolder = true, Name = "Completed Songs", BPM = 98, Folder = "Completed" });
                CurrentFiles.Add(new SongData { IsFolder = true, Name = "Shared Songs", BPM = 98, Folder = "Shared" });
                CurrentFiles.Add(new SongData { IsFolder = true, Name = "Received Songs", BPM = 98, Folder = "Received" });
                CurrentFiles.Add(new SongData { IsFolder = true, Name = "Demo Songs", BPM = 98, Folder = "Demos" });
            }
            else
            {
                CurrentFiles.Add(new SongData { IsFolder = true, Name = "..", BPM = 98, Folder = "" });
            }
            CurrentFiles.AddRange(newPathSet);
        }

        private int cursorPos = 0;
        private bool closeMe;
        private bool okSelected = false;
        private bool cancelSelected = false;
        private string textEntry;
        private Vector2 mousePos;
        private bool mouseActive;
        private List<KButton> CachedKeys;
        /// <summary>
        /// Configures the dialog. SongOkayAction picks an existing song, and CancelAction also
        /// decides whether a cancel button is drawn at all.
        /// </summary>
        public class FileDialogParams
        {
            public string Title;
            public string StringPlaceHolder;
            public string StarterFileName;
            public Action<SongData> SongOkayAction;
            public Action<string> FileNameOkayAction; // save mode: gets the folder + the typed name
            public Action CancelAction;
            public string OkayText;
            public string CancelText;
            /// <summary>
            /// Receives the song, the input state and a callback that refreshes the list.
            /// </summary>
            public Action<SongData, StateAwareInputState, Action> RightClickAction { get; internal set; }
            public string Path { get; internal set; }
            public bool CanEdit { get; internal set; }
        }

        private SongData currentlySelectedSong;
        private KeyboardState previousKSState;
        public List<SongData> CurrentFiles;
        private Rectangle dialogRectangle;
        private bool isInAMenu;
        private readonly Assets assets;
        private FileDialogParams dialogParams;
        private Rectangle okayPosition;
        private Rectangle cancelPosition;
        /// <summary>
        /// Number of rows that fit in the list area. It is recomputed on every Draw and used by
        /// UpdateInput to keep the scroll window in range.
        /// </summary>
        private int maxItems = 0;
        private int scrollOffset = 0;
        /// <summary>
        /// Index into CurrentFiles of the highlighted row. Mouse hover in Draw and cursor keys in
        /// UpdateInput both write it.
        /// </summary>
        private int selectionPosition = 0;
        private float opacity = 1;
        private DateTime lastPress = DateTime.MinValue;
        private DateTime lastFileSelect = DateTime.MinValue;
        private bool buttonsActive = true;
        /// <summary>
        /// Set once a song or file name has been confirmed. UpdateInput then reports the screen as
        /// finished only after the confirm button is released.
        /// </summary>
        private bool killMe = false;
        private Vector2 textOffset = new Vector2(10, 4);
        private int itemHeight = 37;
        private TextureStorage.Unit icon_folder;
        private TextureStorage.Unit icon_eee;
        private string currentPath = "";
        private string keyBuffer = "";
        /// <summary>
        /// Control keys from the text event waiting to be handled. UpdateInput drains the list once
        /// per call.
        /// </summary>
        public List<KButton> pressedCtrlKeys = new List<KButton>();

        /// <summary>
        /// Draws the dialog and also records the layout and hover state that input handling depends
        /// on. It always returns false.
        /// </summary>
        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            var wordFont = game.Assets.esfont;
            var xy = new Vector2(game.rightEdge * 0.5f, game.bottomEdge * 0.666f);
            int offsetY = 0;
            int offsetX = 0;
            // Height follows the screen. For example, with bottomEdge 720, xy.Y is about 479.5,
            // giving a height of 639 and a list area of 479 - 102 = 377 pixels.
            var realHeight = Math.Max(450, (int)(xy.Y + 160 + offsetY));
            dialogRectangle = new Rectangle(game.rightEdge / 2 - 470, game.bottomEdge / 2 - realHeight / 2, 940, realHeight);
            if (game.UserSettings.FullScreenDialogs)
            {
                dialogRectangle = new Rectangle(0, 0, game.rightEdge, game.bottomEdge);
            }

            Solids.SpriteBatchManager.StartBatch();
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, dialogRectangle, Color.White * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.X, dialogRectangle.Y, dialogRectangle.Width, 45), Color.Purple * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, dialogParams.Title, new Vector2(dialogRectangle.X + 12, dialogRectangle.Y + 2), Color.White);

            Rectangle r = new Rectangle(dialogRectangle.X + 24, dialogRectangle.Y + 65 + 37,
                dialogRectangle.Width - 48, ((int)xy.Y - 65 - 37));

            var str = ("Path: /" + currentPath + "/").Replace(@"//", "/");
            var v = new Vector2(r.X, dialogRectangle.Y + 65);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(wordFont, str, v, Color.Black);


            // With the 377-pixel example this fits floor(377 / 37) = 10 rows.
            maxItems = (int)Math.Floor(r.Height / (float)itemHeight);
            int contentWidth = r.Width;
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, r, Color.Gray * 0.6f);
            int counter = 0;
            isInAMenu = false;


            // Draws only the visible slice of rows. counter places each drawn row from the top of
            // the list area, independent of its index.
            for (int i = scrollOffset, ct = System.Math.Min(CurrentFiles.Count, scrollOffset + maxItems); i < ct; i++)
            {
                // scrollOffset can be negative when there are fewer files than maxItems (for
                // example, 5 files and 10 rows give an offset of -5). Negative indices are skipped
                // here, so drawing still starts at the top.
                if (i < CurrentFiles.Count && i > -1)
                {
                    try
                    {
                        int indent = 5;
                        // Narrows the rows to make room for the scrollbar, which appears only when
                        // the files overflow the list.
                        if (maxItems < CurrentFiles.Count)
                        {
                            indent = 30;
                        }
                        bool inside = false;
                        var cf = CurrentFiles[i];
                        var itemPos = new Vector2(r.X, r.Y) + new Vector2(0, counter * itemHeight + 1);
                        var itemRectangle = new Rectangle((int)itemPos.X, (int)itemPos.Y, r.Width - indent, 37);
                        var texture = (i == selectionPosition && !noActive) ? assets.contextmenu_selected : assets.contextmenu_unselected;
                        var color = Color.White;
                        var textColor = Color.Black;
                        if (cf == currentlySelectedSong)
                        {
                            color = Color.DarkGreen;
                        }
                        var rectiBox = new Rectangle((int)itemPos.X, (int)itemPos.Y, contentWidth, itemHeight);
                        // Hovering a row moves the keyboard selection onto it and sets isInAMenu.
                        // UpdateInput uses isInAMenu to tell a click on a row from a click
                        // elsewhere.
                        if (rectiBox.Contains(mousePos))
                        {
                            selectionPosition = i;
                            isInAMenu = true;
                            color = new Color(0.1f, 0.1f, 0.1f);
                            textColor = Color.White;
                            inside = true;
                        }
                        if (inside || cf == currentlySelectedSong)
                        {
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, itemRectangle, color*opacity*0.7f);
                        }

                        var icon = icon_eee;
                        if (cf.IsFolder)
                        {
                            icon = icon_folder;
                        }
                        Solids.SpriteBatchManager.SpriteBatch.Draw(icon.GetTexture(), new Rectangle((int)itemPos.X, (int)itemPos.Y, itemHeight, itemHeight), Color.White);
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(wordFont, cf.Name, itemPos + textOffset + new Vector2(itemHeight, 2), textColor);
                        if (!cf.IsFolder)
                        {
                            var bpm = cf.Author;
                            // The right column cycles every 9 seconds through author, length and
                            // BPM. Seconds 0 to 2 give (0 / 3) % 3 = 0, the author; seconds 3 to 5
                            // give 1, the length; and seconds 6 to 8 give 2, the BPM.
                            if ((System.DateTime.Now.Second / 3) % 3 == 1)
                            {
                                bpm = cf.SongLengthTimeSpan.ToString("mm\\:ss");
                            }
                            if ((System.DateTime.Now.Second / 3) % 3 == 2)
                            {
                                bpm = "BPM:" + cf.BPM.ToString();
                            }
                            var xa = wordFont.MeasureString(bpm);
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(wordFont, bpm, itemPos + textOffset + new Vector2(0, 2) + new Vector2(r.Width - 15 - indent - xa.X, 0), textColor);
                        }

                        counter++;

                    }
                    catch { }
                }

            }
            if (maxItems < CurrentFiles.Count)
            {
                var backgroundHeight = r.Height - 10f;
                var shownFileRatio = maxItems / (float)CurrentFiles.Count;
                var barHeight = backgroundHeight * shownFileRatio;
                var barSpace = backgroundHeight - barHeight;
                // The thumb moves through the space the bar leaves free. For example, with 20
                // files, 10 rows and a 377-pixel list: the track is 367, the bar 183.5 and the
                // free space 183.5, so an offset of 5 puts the thumb at 183.5 × 5 / 10 + 5 =
                // 96.75.
                var yOff = barSpace * ((scrollOffset) / (float)(CurrentFiles.Count - maxItems)) + 5f;
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(r.Right - 20, r.Y + (int)yOff, 10, (int)barHeight), Color.Black * 0.6f);
            }
            var buttonArea = new Rectangle(dialogRectangle.X, dialogRectangle.Bottom - 90, dialogRectangle.Width, 90);
            // Button focus is reset from the mouse position on every frame, which overrides any
            // focus set during input handling.
            buttonsActive = buttonArea.Contains(mousePos);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, buttonArea, Color.Black * 0.6f);
            var buttonWidth = 0;

            var okString = okSelected && buttonsActive ? 0.95f : 0.5f;
            var cancelString = !okSelected && buttonsActive ? 0.95f : 0.5f;
            // The cancel button takes the right-hand quarter. buttonWidth then pushes the OK
            // button one quarter plus 20 pixels further left.
            if (dialogParams.CancelAction is object)
            {
                var text = !string.IsNullOrWhiteSpace(dialogParams.CancelText) ? dialogParams.CancelText : "Cancel";
                cancelPosition = new Rectangle(dialogRectangle.Right - 10 - (dialogRectangle.Width) / 4, dialogRectangle.Bottom - 80, dialogRectangle.Width / 4, 70);
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cancelPosition, Color.Red * cancelString );
                Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, text, new Vector2((cancelPosition.X + (cancelPosition.Width / 2) - (assets.textule.MeasureString(text).X / 2)), dialogRectangle.Bottom - 60), Color.White*cancelString);
                buttonWidth = dialogRectangle.Width / 4 + 20;
            }
            var text2 = dialogParams.OkayText ?? "Open Song";
            if (currentlySelectedSong != null && currentlySelectedSong.IsFolder)
            {
                text2 = "Open Folder";
            }
            okayPosition = new Rectangle(dialogRectangle.Right - 10 - (dialogRectangle.Width) / 4 - buttonWidth, dialogRectangle.Bottom - 80, dialogRectangle.Width / 4, 70);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, okayPosition, Color.Green * okString);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, text2, new Vector2((okayPosition.X + (okayPosition.Width / 2) - (assets.textule.MeasureString(text2).X / 2)), dialogRectangle.Bottom - 60), Color.White * okString);

            // Dims the whole button strip when neither the buttons nor the mouse are in use.
            if (!buttonsActive && !mouseActive)
            {
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(dialogRectangle.X, dialogRectangle.Bottom - 90, dialogRectangle.Width, 90), Color.White * 0.5f);
            }
            int sectionHeight = 155;
            ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(r.X, dialogRectangle.Y + (dialogRectangle.Height) - sectionHeight, r.Width, 55), Color.Black);
            // A double green outline marks the text box as focused whenever the buttons are not.
            if (!buttonsActive) ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(r.X - 1, dialogRectangle.Y + (dialogRectangle.Height) - sectionHeight - 1, r.Width + 2, 57), Color.Green);
            if (!buttonsActive) ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(r.X - 2, dialogRectangle.Y + (dialogRectangle.Height) - sectionHeight - 2, r.Width + 4, 59), Color.Green);
            if (string.IsNullOrWhiteSpace(textEntry))
            {
                if (!string.IsNullOrWhiteSpace(dialogParams.StringPlaceHolder))
                {
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.TextEntryFont, dialogParams.StringPlaceHolder, new Vector2(r.X, dialogRectangle.Y + (dialogRectangle.Height) - sectionHeight) + new Vector2(5, 13), Color.Black * 0.5f);
                }
            }
            else
            {
                Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.TextEntryFont, textEntry, new Vector2(r.X, dialogRectangle.Y + (dialogRectangle.Height) - sectionHeight) + new Vector2(5, 13), Color.Black);
            }
            if (dialogParams.CanEdit)
            {

                // The caret blinks on alternate seconds and stays solid for one second after any
                // edit or cursor move.
                if ((System.DateTime.Now.Second % 2 == 0) || ((System.DateTime.Now - lastPress).TotalMilliseconds < 1000))
                {
                    // The caret's x position is the measured width of the text before cursorPos,
                    // so cursorPos must stay within 0 and the text length.
                    var rectState = new Rectangle(r.X + 5 + (textEntry == null ? 0 : (int)assets.TextEntryFont.MeasureString(textEntry.Substring(0, cursorPos)).X), dialogRectangle.Y + (dialogRectangle.Height) - 140 - 8, 1, 40);
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rectState, Color.Black);
                }
            }
            Solids.SpriteBatchManager.EndBatch();
            return false;
        }

        /// <summary>
        /// All per-frame work happens in UpdateInput and Draw, so this never asks to close the
        /// screen.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            return false;
        }

        /// <summary>
        /// Handles one frame of input and returns true when the screen should close. That happens
        /// either after cancel, or after a confirm once the confirm button is released.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            mouseActive = inputState.MouseActive;
            if (inputState.MouseActive)
            {
                mousePos = inputState.CurrentState.MouseStatePosition;
                okSelected = false;
                cancelSelected = false;
                var buttonArea = new Rectangle(dialogRectangle.X, dialogRectangle.Bottom - 90, dialogRectangle.Width, 90);
                // Button hit tests use the rectangles stored by the last Draw.
                if (buttonArea.Contains(inputState.CurrentState.MouseStatePosition))
                {
                    buttonsActive = true;
                    okSelected = false;
                    cancelSelected = false;
                    var buttonWidth = 0;
                    if (dialogParams.CancelAction is object)
                    {
                        if (cancelPosition.Contains(inputState.CurrentState.MouseStatePosition))
                        {
                            okSelected = false;
                            cancelSelected = true;
                        }
                        buttonWidth = dialogRectangle.Width/5 + 20;
                    }
                    if (okayPosition.Contains(inputState.CurrentState.MouseStatePosition))
                    {
                        okSelected = true;
                    }
                }
            }
           
            // Once a selection has been confirmed, the dialog waits for A or the left mouse button
            // to be released before closing, and it handles no further input meanwhile.
            if (killMe && !inputState.IsComboButtonDown(new ComboInput { GamePadButton = GPButton.A, MouseButton = MButton.LeftMouse }))
            {
                return true;
            }

            if (inputState.CursorDown)
                selectionPosition++;
            if (inputState.CursorUp)
                selectionPosition--;

            if (inputState.IsMouseButtonJustPressed(MButton.ScrollUp))
            {
                scrollOffset--;
            }
            if (inputState.IsMouseButtonJustPressed(MButton.ScrollDown))
            {
                scrollOffset++;
            }
            // Selection wraps: moving down past the last entry goes to the first, and moving up
            // past the first goes to the last.
            if (selectionPosition > CurrentFiles.Count - 1)
                selectionPosition = 0;
            if (selectionPosition < 0)
                selectionPosition = CurrentFiles.Count - 1;


            // Scrolls one row at a time to keep the selection visible. The clamps that follow keep
            // the window inside the list, and the upper clamp runs last, so it can make the offset
            // negative when the list is short.
            if (selectionPosition >= scrollOffset + maxItems)
            {
                scrollOffset++;
            }
            if (selectionPosition < scrollOffset)
            {
                scrollOffset--;
            }
            if (scrollOffset < 0)
            {
                scrollOffset = 0;
            }
            if (scrollOffset + maxItems > CurrentFiles.Count)
            {
                scrollOffset = CurrentFiles.Count - maxItems;
            }
            // A confirm press on a focused button triggers OK or Cancel. The same press is checked
            // again below for a click on a row.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = GPButton.A, 
                Key = KButton.Enter, MouseButton = MButton.LeftMouse }))
            {

                if (okSelected)
                {
                    ClickOkay();
                } else
                {
                    if (dialogParams.CancelAction is object)
                    {
                        if (cancelSelected)
                        {
                            ClickCancel();
                        }
                    }
                }
                 
            }
            if (inputState.CursorDown)
            {
                buttonsActive = true;
            }
            // Cursor keys move the text caret only when editing is wired up, and each move
            // restarts the solid-caret period.
            if (dialogParams.SongOkayAction is object)
            {
                if (inputState.CursorLeft)
                {
                    cursorPos = Math.Max(0, cursorPos - 1);
                        lastPress = DateTime.Now;
                }

                if (inputState.CursorRight)
                {
                    cursorPos = Math.Min(textEntry.Length, cursorPos + 1);
                    lastPress = DateTime.Now;
                }
            }
            // A click on a row selects that row and copies its name into the text box. A second
            // click on the same entry within 200 milliseconds counts as a double click and
            // confirms it.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = GPButton.A, MouseButton = MButton.LeftMouse, Key = KButton.Enter }))
            {
                if (isInAMenu)
                {
                    // Entries are compared by UID, so a rebuilt list entry still matches the
                    // selected song.
                    if (currentlySelectedSong != null && currentlySelectedSong.UID == CurrentFiles[selectionPosition].UID)
                    {
                        if ((System.DateTime.Now - lastFileSelect).TotalMilliseconds < 200)
                        {
                            ClickOkay();
                        }
                        lastFileSelect = System.DateTime.Now;
                    }
                    else
                    {
                        textEntry = CurrentFiles[selectionPosition].Name;
                        cursorPos = textEntry == null ? 0 : textEntry.Length;
                        currentlySelectedSong = CurrentFiles[selectionPosition];
                        lastFileSelect = System.DateTime.Now;
                    }
                }
            }

            // Right click or Y opens the file submenu for the selected entry, but only while a row
            // is hovered. Its callback rebuilds the current folder listing.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = GPButton.Y, MouseButton = MButton.RightMouse }))
            {
                if (isInAMenu && currentlySelectedSong != null)
                {
                    FileSubMenu.Open(game, currentlySelectedSong, inputState, currentPath, () => { RefreshFiles(currentPath, game); });
                }
            }
            // Tab switches focus between the text box and the buttons.
            if (inputState.IsKeyboardKeyJustPressed(KButton.Tab))
            {
                buttonsActive = !buttonsActive;
            }

            if (dialogParams.SongOkayAction is object)
            {
                var ks = Keyboard.GetState();
                // Inserts the whole buffered text at the caret and moves the caret past it. For
                // example, "ab" typed with the caret at 1 in "xyz" gives "xabyz" with the caret at
                // 3.
                if (!string.IsNullOrWhiteSpace(keyBuffer))
                {
                    textEntry = textEntry.Substring(0, cursorPos) + keyBuffer + textEntry.Substring(cursorPos);
                    cursorPos += keyBuffer.Length;
                    keyBuffer = "";
                    lastPress = DateTime.Now;
                }
                // Copies the list and clears it before handling it, so each queued key is handled
                // only once.
                var tempCkeys = pressedCtrlKeys.ToList();
                pressedCtrlKeys.Clear();
                foreach (var item in tempCkeys)
                {
                    switch (item)
                    {
                        case KButton.Left:
                            cursorPos = Math.Max(0, cursorPos - 1);
                            break;
                        case KButton.Right:
                            cursorPos = Math.Min(textEntry.Length, cursorPos + 1);
                            break;
                        // Backspace removes the character before the caret and does nothing at
                        // position 0.
                        case KButton.Back:
                            if (cursorPos > 0)
                            {
                                textEntry = textEntry.Substring(0, cursorPos - 1) + textEntry.Substring(cursorPos);
                                cursorPos--;
                            }
                            break;
                        case KButton.Enter:
                            ClickOkay();
                            break;
                        default:
                            System.Diagnostics.Debug.WriteLine(item);
                            break;
                    }
                }
                if (tempCkeys.Any())
                {
                    lastPress = System.DateTime.Now;
                }
                previousKSState = ks;

            }

            return closeMe;
        }

        /// <summary>
        /// Runs the cancel callback and marks the screen for closing on the next input pass.
        /// </summary>
        private void ClickCancel()
        {
            dialogParams.CancelAction?.Invoke();
            closeMe = true;
        }
        /// <summary>
        /// Decides what the current choice means, in priority order: a typed name in save mode,
        /// then entering a selected folder, then opening a selected song. It does nothing when no
        /// entry is selected.
        /// </summary>
        public void ClickOkay()
        {
            // Save mode applies only when a name is typed and no folder is selected, so a selected
            // folder is entered rather than saved over.
            if (dialogParams.FileNameOkayAction is object && !string.IsNullOrWhiteSpace(textEntry) && (currentlySelectedSong == null || !currentlySelectedSong.IsFolder))
            {
                killMe = true;
                ScreenManager.RemoveAllMenus();
                // Path.Combine joins the folder and the trimmed name with the platform separator.
                // For example, "Completed" and " tune " give "Completed\tune" on Windows.
                dialogParams.FileNameOkayAction(System.IO.Path.Combine(currentPath, textEntry.Trim()));
                return;
            }
            if (currentlySelectedSong != null)
            {
                // Entering a folder clears the selection, text and scroll position before the list
                // is rebuilt for the new path.
                if (currentlySelectedSong.IsFolder)
                {
                    var nextPath = currentlySelectedSong.Folder;

                    currentlySelectedSong = null;
                    cursorPos = 0;
                    scrollOffset = 0;
                    textEntry = "";
                    RefreshFiles(nextPath, SelbevexCoreGame.GameShortCut);
                    
                } else
                {
                    killMe = true;
                    ScreenManager.RemoveAllMenus();
                    dialogParams.SongOkayAction?.Invoke(currentlySelectedSong);
                }
            }
        }
    }
}
