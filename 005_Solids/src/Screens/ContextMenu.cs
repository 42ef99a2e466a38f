/*
 * Shows a fading, scrollable pop-up list of menu items and turns mouse, keyboard and gamepad input
 * into item actions. The nested model holds the items; on the first Update it either flattens each
 * item's sub-items into the list or turns that item into one that cycles through them. Draw lays
 * out the visible rows, records each row's rectangle and sets the selection from the mouse hover.
 * UpdateInput then reads the hover flag and selection left by the last Draw, so the two calls must
 * alternate for mouse clicks to hit the right row. Dismissal is deferred through killMe until the
 * confirm button is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace selbevex.Screens
{
    /// <summary>
    /// Screen that owns one model and keeps the scroll window, selection, fade and hover state
    /// between frames.
    /// </summary>
    public class ContextMenu : IInputableScreen
    {
        /// <summary>
        /// Item list plus placement options; its items are rearranged once by Init before the first
        /// draw.
        /// </summary>
        public class ContextMenuModel
        {
            /// <summary>
            /// One row of the menu; Enabled, CheckBox and NumericValue are read again every time
            /// they are drawn, so delegates let a row reflect live state.
            /// </summary>
            public class MenuItem
            {
                /// <summary>
                /// When set, these delegates take precedence over the stored values below.
                /// </summary>
                public Func<bool> GetEnabled;
                public Func<bool> GetCheckBox;
                public Func<int> GetGetNumericValue;
                private bool enabled = true;
                private bool? checkBox;
                private int? numericValue;
                /// <summary>
                /// Sub-items of this row; a non-null, non-empty list makes Init either flatten it
                /// into the menu or make this row cycle through it.
                /// </summary>
                public List<MenuItem> ItemsArray { get; set; } = null;
                /// <summary>
                /// Returns the delegate's result if one is set, otherwise the stored flag, which
                /// defaults to true.
                /// </summary>
                public bool Enabled { get {
                    if (GetEnabled != null) return GetEnabled();
                    return enabled;
                } set => enabled = value; }
                /// <summary>
                /// Index of the sub-item currently mirrored by this row; -1 means the row does not
                /// cycle, and any value of 0 or more makes Draw show "..." and lets left/right
                /// input cycle it.
                /// </summary>
                public int MultiPointer = -1;
                public bool GoesToFurtherMenu { get; set; }
                public string MMText { get; set; }
                public string Text { get; set; }
                public string SubText { get; set; }

                /// <summary>
                /// A null result means no checkbox is drawn; the delegate's result is also cached
                /// into the backing field.
                /// </summary>
                public bool? CheckBox {
                    get
                    {
                        if (GetCheckBox != null)
                        {
                            checkBox = GetCheckBox();
                        }
                        return checkBox;
                    }
                    set => checkBox = value;
                }

                /// <summary>
                /// A null result means no number is drawn; otherwise the value is right-aligned in
                /// the row.
                /// </summary>
                public int? NumericValue
                {
                    get
                    {
                        if (GetGetNumericValue != null)
                        {
                            numericValue = GetGetNumericValue();
                        }
                        return numericValue;
                    }
                    set => numericValue = value;
                }

                public Action<int> ChangeNumericValue;

                public Texture2D Image { get; set; }
                public Action Action { get; set; }
                public Action<Rectangle> ActionWithPosition { get; set; }
                public bool CloseOnAction { get; set; }
                public bool CloseAllOnAction { get; set; }
                public int? ArrowClause { get; set; }

                /// <summary>
                /// Rectangle where Draw last placed this row, passed to ActionWithPosition when the
                /// row is chosen.
                /// </summary>
                public Rectangle VisualPosition { get; internal set; }

                /// <summary>
                /// Wraps forward: with three sub-items, index 2 becomes 3, which is reset to 0.
                /// ItemsArray must be non-null and non-empty.
                /// </summary>
                public void NextSubItem()
                {
                    MultiPointer++;
                    if (MultiPointer >= ItemsArray.Count)
                    {
                        MultiPointer = 0;
                    }
                    SetThisToMultiPointer();
                }

                /// <summary>
                /// Wraps backward: index 0 becomes -1, which is reset to Count - 1, e.g. 2 for
                /// three sub-items.
                /// </summary>
                public void PreviousSubItem()
                {
                    MultiPointer--;
                    if (MultiPointer < 0)
                    {
                        MultiPointer = ItemsArray.Count - 1;
                    }
                    SetThisToMultiPointer();
                }

                /// <summary>
                /// Copies the chosen sub-item's text, actions, close flags and other settings onto
                /// this row so it behaves as that sub-item. Enabled copies the sub-item's current
                /// value rather than its delegate, and the sub-item's Text also becomes MMText.
                /// </summary>
                public void SetThisToMultiPointer()
                {
                    this.Action = ItemsArray[MultiPointer].Action;
                    Text = ItemsArray[MultiPointer].Text;
                    MMText = ItemsArray[MultiPointer].Text;
                    CloseAllOnAction = ItemsArray[MultiPointer].CloseAllOnAction;
                    ActionWithPosition = ItemsArray[MultiPointer].ActionWithPosition;
                    CloseOnAction = ItemsArray[MultiPointer].CloseOnAction;
                    Enabled = ItemsArray[MultiPointer].Enabled;
                    GoesToFurtherMenu = ItemsArray[MultiPointer].GoesToFurtherMenu;
                    SubText = ItemsArray[MultiPointer].SubText;
                }

            }
            public List<MenuItem> ContextMenuItems = new List<MenuItem>();

            /// <summary>
            /// Runs once, from the first Update. The loop walks a copy of the list because the list
            /// itself is modified inside it.
            /// </summary>
            public void Init()
            {
                foreach(var subItem in ContextMenuItems.ToList())
                {
                    if (subItem.ItemsArray != null && subItem.ItemsArray.Count > 0)
                    {
                        // With collapsible menus off, the sub-items are inserted just before their
                        // parent; the parents are removed afterwards, so the sub-items end up in
                        // the parent's place. Rows that were inserted are not expanded again,
                        // because the loop uses the earlier copy.
                        if (!SelbevexCoreGame.GameShortCut.UserSettings.CollapsableMenus)
                        {
                            ContextMenuItems.InsertRange(ContextMenuItems.IndexOf(subItem), subItem.ItemsArray);
                        }
                        else
                        {
                            // With collapsible menus on, the row starts out mirroring its first
                            // sub-item.
                            subItem.MultiPointer = 0;
                            subItem.SetThisToMultiPointer();
                        }
                    }
                }
                // Removes every row that still has sub-items, i.e. the parents whose children were
                // spliced in above.
                if (!SelbevexCoreGame.GameShortCut.UserSettings.CollapsableMenus)
                {
                    var multiPointers = ContextMenuItems.Where(x => x.ItemsArray != null && x.ItemsArray.Count > 0).ToList();
                    foreach (var multiPointer in multiPointers)
                    {
                        ContextMenuItems.Remove(multiPointer);
                    }
                }
            }

            public bool MacStyle { get; set; }
            public Vector2 Position { get; set; }
            public string TabTitle { get; set; }
            public bool AutoPosition { get; set; }
        }
        public bool IsActive { get; set; }
        readonly SpriteBatchManager spriteBatch;
        readonly Assets assets;
        private ContextMenuModel model;
        /// <summary>
        /// When true, the selected row is not highlighted and a confirm press takes the dismiss
        /// branch instead of running an item.
        /// </summary>
        bool noActive = false;
        /// <summary>
        /// Number of rows visible at once; UpdateInput recomputes it from the screen height
        /// whenever the mouse is active.
        /// </summary>
        int maxItems = 8;
        int scrollOffset = 0;
        int selectionPosition = 0;
        Vector2 textOffset = new Vector2(10f, 4f);
        Vector2 shadowOffset = new Vector2(10f, 10f);
        /// <summary>
        /// Fade-in factor applied to every draw colour.
        /// </summary>
        float opacity = 0f;
        /// <summary>
        /// Set when an item closes the menu; Draw then stops drawing, and UpdateInput returns true
        /// once the confirm button is released.
        /// </summary>
        private bool killMe;
        private bool firstUpdate = true;
        /// <summary>
        /// Fade levels of the scroll-up and scroll-down arrows, each eased toward 0 or 1 every
        /// frame.
        /// </summary>
        private float topOppac = 0f;
        private float bottomOppac = 0f;
        private Vector2 mousePos;
        private float itemHeight = 0f;
        private float itemWidth = 0f;
        private string statusBar = "";
        /// <summary>
        /// True only if the mouse was over a row during the last Draw; a click while it is false
        /// dismisses the menus.
        /// </summary>
        private bool isInAMenu;

        /// <summary>
        /// The click sound plays when the menu is created, and only if the user setting allows it.
        /// </summary>
        public ContextMenu(Assets assets, ContextMenuModel menu)
        {
            this.spriteBatch = Solids.SpriteBatchManager;
            this.assets = assets;
            this.model = menu;
            if (SelbevexCoreGame.GameShortCut.UserSettings.MakeBoops)
                AudioHelpers.PlaySoundSafe("click", stereo: true, volume: 0.5f);
        }

        /// <summary>
        /// Always returns false. Besides the one-time Init it advances the fade and pushes the menu
        /// back inside the screen.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if (this.firstUpdate)
            {
                this.model.Init();
                firstUpdate = false;
            }
            if (this.opacity < 1f)
            {
                // Adds 0.064 per update, so the fade reaches 1.024 (slightly above 1) after 16
                // updates and then stops growing.
                this.opacity += 0.064f;
            }

            var firstItemSize = assets.contextmenu_unselected.GetSize();
            if (firstItemSize.X > 0f)
            {
                // The height counts every item, not just the visible ones. Example: 5 rows of 37
                // px give 187; with bottomEdge 720 and Y 600 the bottom lands at 787, which is
                // past 680, so Y becomes 720 - 187 - 40 = 493.
                var height = firstItemSize.Y * model.ContextMenuItems.Count + 2;
                var bottomRight = this.model.Position + new Vector2(firstItemSize.X, height);
                if (bottomRight.X > game.rightEdge)
                {
                    this.model.Position -= new Vector2((bottomRight.X - game.rightEdge), 0f);
                }
                if (bottomRight.Y > game.bottomEdge-40)
                {
                    this.model.Position = new Vector2(this.model.Position.X, game.bottomEdge - height - 40);
                }
            }
            return false;
        }

        /// <summary>
        /// Draws shadows, borders, scroll arrows, the visible rows, a scrollbar and the status bar
        /// inside one sprite batch, and always returns false. It also updates the selection from
        /// the mouse hover and stores each row's VisualPosition.
        /// </summary>
        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            if (this.killMe)
            {
                return false;
            }
            // A short list needs no scrolling, so the offset is reset here every frame.
            if (model.ContextMenuItems.Count < this.maxItems)
            {
                this.scrollOffset = 0;
            }
            var screenColor = Color.White * this.opacity;
            var font = this.model.MacStyle ? game.Assets.esfont : game.Assets.textule;
            Solids.SpriteBatchManager.StartBatch();
            this.itemHeight = this.assets.contextmenu_unselected.GetSize().Y;
            this.itemWidth = this.assets.contextmenu_unselected.GetSize().X;

            // Keeps at least 20 px above the menu, where the scroll-up arrow is drawn 16 px above
            // the top.
            if (model.Position.Y < 20f)
            {
                model.Position = new Vector2(model.Position.X, 20f);
            }
            var cursorUp = 0;
            // The shadows are drawn first, offset by (10, 10), so the rows cover them.
            for (int i = this.scrollOffset; i < Math.Min(this.model.ContextMenuItems.Count, this.scrollOffset + this.maxItems); i++)
            {
                var itemPosShadow = this.model.Position + new Vector2(0f, cursorUp * this.itemHeight + 1f) + this.shadowOffset;
                Solids.SpriteBatchManager.SpriteBatch.Draw(this.assets.contextmenu_shadow.GetTexture(), itemPosShadow, screenColor);
                cursorUp++;
            }
            
            Solids.SpriteBatchManager.SpriteBatch.Draw(this.assets.contextmenu_border.GetTexture(), this.model.Position, screenColor);

            if (scrollOffset > 0)
            {
                // Each frame closes 25% of the remaining gap, so the arrow eases from 0 to 0.25,
                // then 0.4375, and so on.
                this.topOppac = MathHelper.Lerp(this.topOppac, 1f, 0.25f);
            } else
            {
                this.topOppac = MathHelper.Lerp(this.topOppac, 0f, 0.25f);
            }
            Solids.SpriteBatchManager.SpriteBatch.Draw(this.assets.contextmenu_scrollup.GetTexture(), this.model.Position + new Vector2(0f, -16f), screenColor * topOppac);
            Solids.SpriteBatchManager.SpriteBatch.Draw(this.assets.contextmenu_border.GetTexture(), this.model.Position, screenColor * (1f-this.bottomOppac));

            if (this.scrollOffset < 0)
            {
                this.scrollOffset = 0;
            }

            // Moves back one step per frame when the window runs past the end. With a short list
            // the offset was just reset to 0, so this makes it -1, e.g. 0 + 8 > 5 gives -1.
            if (this.scrollOffset + this.maxItems > model.ContextMenuItems.Count)
            {
                this.scrollOffset--;
            }
        
            cursorUp = 0;
            isInAMenu = false;
            // The window runs from scrollOffset up to the smaller of the item count and
            // scrollOffset + maxItems. A -1 offset makes the first index negative, which the guard
            // below skips.
            for (int i = this.scrollOffset; i < Math.Min(this.model.ContextMenuItems.Count, this.scrollOffset + this.maxItems); i++)
            {
                try
                {
                    if (i >= this.model.ContextMenuItems.Count)
                        continue;
                    // Skipping here does not advance cursorUp, so the first real item still sits
                    // in the top slot.
                    if (i < 0)
                        continue;
                    var item = this.model.ContextMenuItems[i];
                    var itemPos = this.model.Position + new Vector2(0f, cursorUp * this.itemHeight + 1f);
                    // Fixed 420×37 row box used for the Mac-style background and for placing the
                    // checkbox and number; the hit rectangle below uses the texture's size
                    // instead.
                    var itemRow = new Rectangle((int)itemPos.X, (int)itemPos.Y, 420, 37);
                    
                    var itemTexture = i == this.selectionPosition && !this.noActive ? this.assets.contextmenu_selected : this.assets.contextmenu_unselected;
                    var textColor = Color.White;
                    var drawColor = Color.Black;
                    if (!model.MacStyle)
                    {
                        drawColor = Color.White * this.opacity;
                    }
                    var visualRectangle = new Rectangle((int)itemPos.X, (int)itemPos.Y, (int)this.itemWidth, (int)this.itemHeight);

                    item.VisualPosition = visualRectangle;
                    // Hovering a row makes it the selection and marks the pointer as inside the
                    // menu for the next UpdateInput. In Mac style the hovered row gets a dark
                    // background with white text.
                    if (visualRectangle.Contains(this.mousePos))
                    {
                        this.selectionPosition = i;
                        this.isInAMenu = true;
                        if (model.MacStyle)
                        {
                            textColor = new Color(0.1f, 0.1f, 0.1f);
                            drawColor = Color.White;
                        }
                        else
                        {
                            textColor = screenColor;
                        }
                    }
                    // Color multiplication scales alpha as well, so a disabled row's text is drawn
                    // at half strength.
                    if (!item.Enabled)
                    {
                        drawColor *= 0.5f;
                    }
                    if (!model.MacStyle)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(itemTexture.GetTexture(), itemPos, screenColor);
                    } else
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, itemRow, textColor * this.opacity * 0.7f);
                    }
                    Solids.SpriteBatchManager.SpriteBatch.DrawString(font, item.Text, itemPos + this.textOffset + new Vector2(0f, 2f), drawColor);
                    if (item.GoesToFurtherMenu)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(font, ">", itemPos + this.textOffset + new Vector2(380f, 2f), drawColor);
                    }
                    if (item.MultiPointer >= 0)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(font, "...", itemPos + this.textOffset + new Vector2(360f, 2f), drawColor);
                    }
                    // 28 px outline placed 45 px from the row's right edge; a true value adds a 15
                    // px filled square inside it.
                    if (item.CheckBox != null)
                    {
                        ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(itemRow.X+itemRow.Width-45, itemRow.Y+4, 28, 28), drawColor);
                        if (item.CheckBox.Value)
                        {
                            Rectangle rectangle = new Rectangle(itemRow.X + itemRow.Width - 39, itemRow.Y + 4+7, 15, 15);
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, rectangle, drawColor);
                        }
                    }

                    // Right-aligned 10 px from the row's right edge by subtracting the string's
                    // measured width.
                    if (item.NumericValue != null)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(font, item.NumericValue.ToString(), new Vector2(itemRow.X + itemRow.Width -10 - font.MeasureString(item.NumericValue.ToString()).X, itemRow.Y + this.textOffset.Y), drawColor);
                    }

                    // A row that throws is skipped without advancing cursorUp, so the rows after
                    // it move up a slot.
                    cursorUp++;
                } catch (Exception e)
                {

                }
                
            }
            // The down arrow fades in while items remain below the window, and is drawn just under
            // the last drawn row.
            if (scrollOffset+this.maxItems < model.ContextMenuItems.Count)
            {
                this.bottomOppac = MathHelper.Lerp(this.bottomOppac, 1f, 0.25f);
            }
            else
            {
                this.bottomOppac = MathHelper.Lerp(this.bottomOppac, 0f, 0.25f);
            }
            Solids.SpriteBatchManager.SpriteBatch.Draw(this.assets.contextmenu_scrolldown.GetTexture(), this.model.Position + new Vector2(0f, cursorUp * this.itemHeight + 1f), screenColor * this.bottomOppac);
            // Works out to min(maxItems, Count - scrollOffset). Example: 5 items with offset -1
            // give min(8, 6) = 6, and the decrement below makes it 5, the slot after the last row.
            // With exactly 8 items it stays 8.
            var bottomPosition = scrollOffset + Math.Min(this.maxItems, this.model.ContextMenuItems.Count - scrollOffset) - scrollOffset;
            if (maxItems > model.ContextMenuItems.Count)
            {
                bottomPosition--;
            }
            // The bottom border fades out as the down arrow fades in.
            Solids.SpriteBatchManager.SpriteBatch.Draw(this.assets.contextmenu_border.GetTexture(), this.model.Position + new Vector2(0f, (bottomPosition) * this.itemHeight + 1f), screenColor * (1f-this.bottomOppac));
            if (model.ContextMenuItems.Count > this.maxItems)
            {
                var scrollBarSize = this.itemHeight * this.maxItems;
                // Thumb length is the bar length × maxItems / Count. Example: row height 37 with 8
                // of 16 rows gives a 296 px bar and a 148 px thumb; at offset 4 it moves down 148
                // × 4/8 = 74 px.
                var scrollerSize = scrollBarSize / ((float)this.model.ContextMenuItems.Count / (float)this.maxItems);
                var spaceLeft = scrollBarSize - scrollerSize;
                var moveDown = spaceLeft * ((float)this.scrollOffset / (float)(this.model.ContextMenuItems.Count - this.maxItems));
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(400 + (int)this.model.Position.X, 4 + (int)moveDown + (int)this.model.Position.Y, 16, (int)scrollerSize-8), Color.White*0.5f);
            }
            // Called before EndBatch so the status bar is drawn in the same batch.
            DrawStatusBar(game);
            Solids.SpriteBatchManager.EndBatch();
            return false;
        }

        /// <summary>
        /// Draws a 30 px dark strip along the bottom of the screen with a 1 px purple top line, and
        /// shows the selected item's SubText in it.
        /// </summary>
        public void DrawStatusBar(SelbevexCoreGame game)
        {
            spriteBatch.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 30),
                new Color(new Vector3(0.1f, 0.1f, 0.1f)));

            spriteBatch.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 1), Color.Purple);
            var color = Color.White;
            spriteBatch.SpriteBatch.DrawString(assets.esfont, statusBar,
                new Vector2(5, game.bottomEdge - 27), color);
        }

        /// <summary>
        /// Returns true on the paths that dismiss the menu, otherwise false.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (inputState.MouseActive)
            {
                // Uses 37 px rows and leaves three rows spare; e.g. a bottomEdge of 720 gives 19 -
                // 3 = 16 visible rows.
                maxItems = (game.bottomEdge / 37) - 3;
                mousePos = inputState.CurrentState.MouseStatePosition;
                // On the first input with the mouse active, an auto-positioned menu opens at the
                // cursor, then stays where it is.
                if (model.AutoPosition)
                {
                    model.AutoPosition = false;
                    model.Position = mousePos;
                }
            }
            else
            {
                maxItems = 8;
            }
            // A closing menu waits until A or the left mouse button is no longer held before it
            // reports it is done.
            if (killMe && !inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, MouseButton = MouseButtons.LeftMouse }))
            {
                return true;
            }
            

            // Keyboard and gamepad move the selection by one; wrap-around and scrolling are
            // handled below.
            if (inputState.CursorDown)
                selectionPosition++;
            if (inputState.CursorUp)
                selectionPosition--;
            noActive = false;
            if (inputState.MouseActive)
            {
                if (model.Position.Y < 20f)
                {
                    model.Position = new Vector2(model.Position.X, 20f);
                }
            }

            // The wheel moves only the window, not the selection; Draw clamps any overshoot.
            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
            {
                this.scrollOffset--;
            }

            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
            {
                this.scrollOffset++;
            }

            // Wraps the selection: past the end goes to 0, below 0 goes to the last item, which is
            // -1 when the list is empty.
            if (!(this.selectionPosition < this.model.ContextMenuItems.Count))
                selectionPosition = 0;
            if (!(this.selectionPosition >= 0))
                selectionPosition = this.model.ContextMenuItems.Count - 1;
            // Scrolls by at most one step per call to keep the selection inside the visible
            // window.
            if (!(selectionPosition < this.scrollOffset + this.maxItems))
            {
                this.scrollOffset++;
            }
            if (!(this.selectionPosition >= this.scrollOffset))
            {
                this.scrollOffset--;
            }

            // Left/right input cycles sub-items only on a row set up by Init as a cycling row.
            if (this.model.ContextMenuItems.Count > 0)
            {
                if (this.selectionPosition > -1 && this.model.ContextMenuItems[this.selectionPosition].MultiPointer >= 0)
                {
                    if (inputState.IsComboButtonJustPressed(ComboButtons.RightScroll) || inputState.IsComboButtonJustPressed(ComboButtons.RightArrow))
                    {
                        model.ContextMenuItems[this.selectionPosition].NextSubItem();
                    }
                    if (inputState.IsComboButtonJustPressed(ComboButtons.LeftScroll) || inputState.IsComboButtonJustPressed(ComboButtons.LeftArrow))
                    {
                        model.ContextMenuItems[this.selectionPosition].PreviousSubItem();
                    }
                }
            }
            // Cancel removes every ContextMenu screen in the normal style; in Mac style it only
            // returns true.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Escape, MouseButton = MouseButtons.RightMouse}))
            {
                if (!model.MacStyle)
                {
                    ScreenManager.RemoveScreenScreensOfType<ContextMenu>();
                }
                return true;
            }

            if(inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse }) && !noActive)
            {
                // With the mouse, a click that landed on no row during the last Draw dismisses all
                // context menus.
                if (inputState.MouseActive && !isInAMenu)
                {
                    ScreenManager.RemoveScreenScreensOfType<ContextMenu>();
                    return true;
                }
                try
                {
                    var item = this.model.ContextMenuItems[this.selectionPosition];

                    if (item.Enabled)
                    {
                        // Both callbacks run if both are set; the positioned one receives the
                        // rectangle where the row was last drawn. Disabled rows ignore the press.
                        item.Action?.Invoke();
                        item.ActionWithPosition?.Invoke(item.VisualPosition);
                        if (item.CloseOnAction)
                        {
                            this.killMe = true;
                        }
                        // CloseAllOnAction closes every menu at once, not just this one.
                        if (item.CloseAllOnAction)
                        {
                            this.killMe = true;
                            ScreenManager.RemoveAllMenus();
                        }
                    }
                } catch (Exception ef)
                {
                    Debug.WriteLine(ef.Message);
                }
                
                
            }

            // A confirm press while no row is active closes all menus in the normal style; in Mac
            // style it marks this menu to close on release.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse }) && noActive)
            {
                if (!model.MacStyle)
                {
                    ScreenManager.RemoveAllMenus();
                    return true;
                }
                else
                {
                    this.killMe = true;
                }
            }
            // The status bar shows the selected item's SubText, or nothing; if the lookup throws,
            // the previous text stays.
            try
            {
                if (this.model.ContextMenuItems.Count > 0 && this.model.ContextMenuItems[this.selectionPosition].SubText != null)
                {
                    this.statusBar = this.model.ContextMenuItems[this.selectionPosition].SubText;
                }
                else
                {
                    this.statusBar = "";
                }
            } catch { }
            return false;
        }
    }
}
