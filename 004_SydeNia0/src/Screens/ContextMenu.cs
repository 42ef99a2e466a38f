/*
 * Draws a scrollable popup list of ContextMenuModel items that fades in, and turns pointer,
 * cursor, wheel and confirm/cancel input into selection changes and item actions. Update fades the
 * menu in and pushes it back inside the right and bottom screen edges. Draw renders shadows, rows,
 * scroll arrows and a scrollbar, and also hit-tests each row against the mouse, setting
 * selectionPosition and isInAMenu. UpdateInput stores the mouse position, resizes the visible
 * window and moves selection and scrollOffset. It reads isInAMenu from the previous Draw to decide
 * whether a click runs an item or closes every menu.
 */
using selbevex;
using dorvezo.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BriroLin;
using System;
using System.Collections.Generic;
using static BriroLin.textureStor;

namespace dorvezo.Screens
{
   
    public class ContextMenu : IInputableScreen
    {
        /// <summary>
        /// Number of rows shown at once. UpdateInput recomputes it on every call from the screen
        /// height when the mouse is active, and resets it to 8 otherwise.
        /// </summary>
        int maxItems = 8;
        /// <summary>
        /// Index of the first visible item. Draw and UpdateInput each move it by at most one per
        /// correction, so a large overshoot settles over several frames.
        /// </summary>
        int scrollOffset = 0;
        /// <summary>
        /// Index into ContextMenuItems of the highlighted row. Cursor input wraps it, and Draw
        /// overwrites it with the row under the mouse.
        /// </summary>
        int selectionPosition = 0;
        Vector2 textOffset = new Vector2(10, 0);
        Vector2 shadowOffset = new Vector2(10, 10);
        /// <summary>
        /// Fade-in factor multiplied into every colour. Update adds .064 per call, so it passes 1
        /// after 16 calls.
        /// </summary>
        float opacity = 0;
        bool noActive;
        /// <summary>
        /// Fade factors for the scroll-up arrow and for the scroll-down arrow, whose complement
        /// dims the lower border. Draw eases each toward 0 or 1.
        /// </summary>
        float topOppac = 0;
        float bottomOppac = 0;
        float itemHeight = 0;
        float itemWidth = 0;
        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        ContextMenuModel model;
        /// <summary>
        /// Set when an item with CloseOnAction runs. Draw then skips rendering, and UpdateInput
        /// returns true once the confirm button is no longer held.
        /// </summary>
        bool killMe;
        Vector2 mousePos;
        /// <summary>
        /// True only if the last Draw found the mouse inside a visible row. UpdateInput checks it
        /// so that a click outside the rows closes all menus.
        /// </summary>
        bool isInAMenu;

        public ContextMenu(ExtendedSpriteBatch spriteBatch, Assets assets, ContextMenuModel menu)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            this.model = menu;
            // The click sound plays on open only when the MakeBoops setting is on.
            if (Game1.GameShortCut.Settings.MakeBoops) AudioHelpers.PlaySoundSafe("click");
        }
        public class ContextMenuModel
        {
            public Vector2 Position { get; set; }

            public List<MenuItem> ContextMenuItems = new List<MenuItem>();
            public class MenuItem
            {
                public bool GoesToFurtherMenu { get; set; }
                public string Text { get; set; }
                public string SubText { get; set; }
                /// <summary>
                /// When this delegate is assigned, CheckBox re-reads it on every get and caches the
                /// result, so a value set through the setter is replaced on the next read.
                /// </summary>
                public Func<bool> GetCheckBox;
                bool? checkBox;
                public bool? CheckBox
                {
                    set => checkBox = value;
                    get
                    {
                        if (GetCheckBox != null)
                        {
                            checkBox = GetCheckBox();
                        }
                        return checkBox;
                    }
                }
                /// <summary>
                /// Same pattern as GetCheckBox: a non-null getter makes NumericValue live,
                /// otherwise the last assigned value is returned.
                /// </summary>
                public Func<int> GetGetNumericValue;
                int? numericValue;
                public Action<int> ChangeNumericValue;
                public int? NumericValue
                {
                    set => numericValue = value;
                    get
                    {
                        if (GetGetNumericValue != null)
                        {
                            numericValue = GetGetNumericValue();
                        }
                        return numericValue;
                    }
                }
                public textureStor.unit Image { get; set; }
                public Action Action { get; set; }
                public bool CloseOnAction { get; set; }
                public int? ArrowClause { get; set; }
            }
        }
        public bool Update(GameTime gameTime, Game1 game)
        {


            // Adding stops once opacity reaches 1 or more, so it can end slightly above 1.
            if (opacity < 1)
            {
                opacity += .064f;
            }

            // The unselected row texture sets the menu's footprint. A zero width skips the edge
            // check.
            Vector2 unitSize = assets.contextmenu_unselected.GetSize();
            if (unitSize.X > 0)
            {
                // Far corner of the menu: one row width across, and the row height times the item
                // count plus 2 down. With a 420x37 row texture, 5 items and the menu at (1700,
                // 900), v is (2120, 1087); with rightEdge 1920 and bottomEdge 1080 the menu moves
                // 200 left and 7 up.
                Vector2 v = model.Position + new Vector2(unitSize.X, unitSize.Y * model.ContextMenuItems.Count + 2);

                if (v.X > game.rightEdge)
                {
                    model.Position -= new Vector2(v.X - game.rightEdge, 0);
                }
                if (v.Y > game.bottomEdge)
                {
                    model.Position -= new Vector2(0, v.Y - game.bottomEdge);
                }
            }
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {

            // After an item closes the menu, nothing is drawn while UpdateInput waits for the
            // confirm button to be released.
            if (killMe)
                return false;


            // With fewer items than maxItems there is nothing to scroll, so the window starts at
            // the first item.
            if (model.ContextMenuItems.Count < maxItems)
            {
                scrollOffset = 0;
            }
            Color c = Color.White * opacity;

            spriteBatch.Begin("Draw",80);

            itemHeight = assets.contextmenu_unselected.GetSize().Y;
            itemWidth = assets.contextmenu_unselected.GetSize().X;

            // Keeps at least 20 pixels above the menu, where the scroll-up arrow is drawn 16
            // pixels higher.
            if (model.Position.Y<20)
            {
                model.Position = new Vector2(model.Position.X, 20);
            }

            int i = 0;

            // One shadow per visible row, offset 10 pixels right and down. They are drawn before
            // the rows so the rows cover them.
            for (int x = scrollOffset; x < Math.Min(model.ContextMenuItems.Count, scrollOffset + maxItems); x++)
            {
                Vector2 position = model.Position + new Vector2(0, i * itemHeight + 1)+shadowOffset;

                spriteBatch.Draw(assets.contextmenu_shadow, position, c);

                i++;
            }

            spriteBatch.Draw(assets.contextmenu_border, model.Position, c);

            

            
            if (scrollOffset > 0)
            {
                // Lerp by .25 covers a quarter of the remaining distance per frame: from 0 it goes
                // .25, .4375, .578 toward 1.
                topOppac = MathHelper.Lerp(topOppac, 1, .25f);
            }
            else
            {
                topOppac = MathHelper.Lerp(topOppac, 0, .25f);
            }
            spriteBatch.Draw(assets.contextmenu_scrollup, model.Position + new Vector2(0, -16), c * topOppac);

            spriteBatch.Draw(assets.contextmenu_border, model.Position, c * (1 - bottomOppac));

            // Pulls scrollOffset back into range after wheel or cursor input, and the upper
            // correction is only one step per frame. With fewer items than maxItems, the decrement
            // leaves scrollOffset at -1 here, which the loop below tolerates.
            if (scrollOffset < 0)
            {
                scrollOffset = 0;
            }
            if (scrollOffset + maxItems > model.ContextMenuItems.Count)
            {
                scrollOffset--;
            }
            i = 0;

            // Reset each frame so it reflects only the rows hit-tested in this pass.
            isInAMenu=false;
            for (int x = scrollOffset; x < Math.Min(model.ContextMenuItems.Count, scrollOffset + maxItems); x++)
            {
                // Skips negative indexes, such as -1 after the decrement above with a short list,
                // so only real items take up a row position i.
                if (x < model.ContextMenuItems.Count && x > -1)
                {
                    try
                    {
                        ContextMenuModel.MenuItem mEn = model.ContextMenuItems[x];
                        Vector2 position = model.Position + new Vector2(0, i * itemHeight + 1);
                        // The highlighted texture is used only for the selected index, and only
                        // while noActive is false.
                        unit u = (x == selectionPosition && !noActive) ? assets.contextmenu_selected : assets.contextmenu_unselected;

                        spriteBatch.Draw(u, position, c);
                        spriteBatch.DrawString(assets.textule, mEn.Text, position + textOffset + new Vector2(0, 2), c);

                        if (mEn.GoesToFurtherMenu)
                        {
                            // Marker for items that open a further menu, placed 380 pixels right
                            // of the text origin.
                            spriteBatch.DrawString(assets.textule, ">", position + textOffset + new Vector2(380, 2), c);
                        }

                        Rectangle itemRect = new Rectangle((int)position.X, (int)position.Y, (int)itemWidth, (int)itemHeight);
                        
                        // Hovering selects the row during drawing, so the selection follows the
                        // pointer even without cursor input.
                        if (itemRect.Contains(mousePos))
                        {
                            selectionPosition = x;
                            isInAMenu = true;
                        }

                        i++;
                    }
                    catch { }
                }
            }

            // The scroll-down arrow fades in only while items remain below the window.
            if (scrollOffset + maxItems < model.ContextMenuItems.Count)
            {
                bottomOppac = MathHelper.Lerp(bottomOppac, 1, .25f);
            }
            else
            {
                bottomOppac = MathHelper.Lerp(bottomOppac, 0, .25f);
            }


            // Placed just after the last rendered row, using the row count i from the loop.
            spriteBatch.Draw(assets.contextmenu_scrolldown, model.Position + new Vector2(0, i * itemHeight+1), c * bottomOppac);
            // This works out to Math.Min(maxItems, count - scrollOffset). With 5 items and
            // maxItems 8, scrollOffset is -1 here, giving Math.Min(8, 6) = 6, which is reduced to
            // 5 below, so the border is drawn at 5*itemHeight+1.
            int dogtorI = (scrollOffset + Math.Min(maxItems, model.ContextMenuItems.Count - scrollOffset) - scrollOffset);
            if (maxItems > model.ContextMenuItems.Count)
            {
                dogtorI--;
            }
            spriteBatch.Draw(assets.contextmenu_border,
                model.Position + new Vector2(0, dogtorI * itemHeight + 1), c * (1-bottomOppac));

            // The scrollbar thumb is sized to the visible share of the list. With 16 items,
            // maxItems 8 and itemHeight 37: totalHeight is 296, the thumb is 148, its travel maxY
            // is 148 and maximumScroll is 8, so scrollOffset 4 puts it 74 pixels down. It is drawn
            // 16 wide at x+400, with 4 pixels trimmed at top and bottom.
            if (model.ContextMenuItems.Count > maxItems)
            {
                var totalHeight = (itemHeight* maxItems);
                float scrollBarSize = totalHeight / ((float)model.ContextMenuItems.Count / (float)maxItems);
                float maxY = totalHeight - scrollBarSize;
                float maximumScroll = ((float)model.ContextMenuItems.Count - (float)maxItems);
                float cy = maxY * ((float)scrollOffset / maximumScroll);
                spriteBatch.Draw(game.pixel,
                    new Rectangle(400 + (int)model.Position.X, 4 + (int)cy + (int)model.Position.Y, 16, (int)scrollBarSize-8),
                    Color.White*.5f);
            }

            spriteBatch.End("Draw",191);

            

            return false;
        }


        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {


            if (inputState.MouseActive)
            {
                // In mouse mode the window is sized to the screen: with integer division,
                // bottomEdge 1080 gives 1080/37 - 3 = 26 rows.
                maxItems = game.bottomEdge / 37-3;

                // Kept for Draw's hit test, and not updated while another input type is active.
                mousePos = inputState.CurrentState.MouseState.Position.ToVector2();
            }
            else
            {
                maxItems = 8;
            }

            // After a closing action the menu stays open, undrawn, until neither A nor the left
            // mouse button is held, and only then returns true.
            if (killMe && !inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Buttons.A, MouseButton = MouseButtons.LeftMouse }))
            {
                return true;
            }
            // Cursor moves run before the wrap below, so stepping past either end lands on the
            // other.
            if (inputState.CursorDown)
                selectionPosition += 1;

            if (inputState.CursorUp)
                selectionPosition -= 1;


            noActive = false;

            if (inputState.MouseActive)
            {
                if (model.Position.Y < 20)
                {
                    model.Position = new Vector2(model.Position.X, 20);
                }
            }

            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
            {
                scrollOffset -= 1;
            }

            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
            {
                scrollOffset += 1;
            }

            // Past the last item goes to 0, and below 0 goes to the last. With an empty list the
            // selection ends at 0, and the item lookup below throws into the empty catch.
            if (selectionPosition > model.ContextMenuItems.Count-1)
                selectionPosition = 0;

            if (selectionPosition < 0)
                selectionPosition = model.ContextMenuItems.Count-1;


            // Keeps the selection inside the window one step per call: selection 8 with
            // scrollOffset 0 and maxItems 8 moves scrollOffset to 1.
            if (!(selectionPosition < scrollOffset + maxItems))
            {
                scrollOffset+=1;
            }

            if (selectionPosition < scrollOffset)
            {
                scrollOffset-=1;
            }

            // Escape, B or the right mouse button dismisses every open menu, not only this one.
            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.B, Key = Keys.Escape, MouseButton = MouseButtons.RightMouse }))
            {
                ScreenManager.RemoveAllMenus();
                return true;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse }) && !noActive)
            {

                // In mouse mode a click counts only if the previous Draw found the pointer on a
                // row. A click anywhere else closes all menus.
                if (inputState.MouseActive)
                { 
                   if(!isInAMenu)
                    {
                        ScreenManager.RemoveAllMenus();
                        return true;
                    }
                }


                try
                {
                    // Exceptions from the lookup or from the item's Action are swallowed, and
                    // killMe is then not set.
                    var item = model.ContextMenuItems[selectionPosition];
                    item.Action?.Invoke();
                    if (item.CloseOnAction)
                        killMe = true;
                }
                catch { }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse }) && noActive)
            {
                ScreenManager.RemoveAllMenus();
                return true;
            }

            return false;
        }
    }

}
