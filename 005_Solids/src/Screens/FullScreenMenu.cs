/*
 * Draws a full-screen menu list and turns gamepad, keyboard and mouse input into selection changes
 * and item actions. Update fades the screen in, eases the scroll position and reloads items from
 * MenuModel.GetMenuItems. UpdateInput moves the integer selection and fires item callbacks, and
 * Draw lays the items out. Both layouts share one item list: without the mouse the selected row
 * stays centred and the list slides under it, while in mouse mode rows stack from the top under a
 * back button and scroll by a wheel offset. UpdateInput computes the row count that mouse-mode
 * Draw uses, so no mouse rows appear until UpdateInput has run in mouse mode.
 */
using static selbevex.Screens.ContextMenu;
using selbevex.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.Screens
{
    public class FullScreenMenu : IInputableScreen
    {
        private readonly SpriteBatchManager spriteBatch;
        private readonly Assets assets;

        /// <summary>
        /// Holds either a fixed MenuItems list or a GetMenuItems callback; when the callback is
        /// set, Update replaces MenuItems with its result.
        /// </summary>
        public class MenuModel
        {
            public List<ContextMenuModel.MenuItem> MenuItems = new List<ContextMenuModel.MenuItem>();
            public Func<List<ContextMenuModel.MenuItem>> GetMenuItems;
        }

        public bool IsActive { get; set; }
        /// <summary>
        /// Target index set by input; in mouse mode it is -1 while the back button is hovered.
        /// </summary>
        int selectionPosition = 0;
        /// <summary>
        /// Eased copy of selectionPosition used by the sliding layout; scrollFactor is the fraction
        /// of the remaining gap closed on each Update.
        /// </summary>
        float selectionPositionFloat = 0;
        float scrollFactor = 0.2f;
        /// <summary>
        /// Selected item index after wrapping selectionPosition by the item count; -1 until the
        /// first UpdateInput.
        /// </summary>
        int modSelectedLoop = -1;
        /// <summary>
        /// Fade-in level, raised on every Update until it reaches 1.
        /// </summary>
        float opacity = 0f;

        MenuModel model;
        int selectedModPack;

        bool hoveringBack;
        bool mouseMode;
        /// <summary>
        /// Stays false until GetMenuItems succeeds once, so Update keeps retrying on every frame
        /// after a failure.
        /// </summary>
        bool gotMenuItems = false;

        /// <summary>
        /// Index of the first item drawn in mouse mode, clamped by UpdateInput; the row count is
        /// also set there.
        /// </summary>
        int mouseYScrollOffset = 0;
        int menuItemsThatWillFitOnScreen = 0;

        public FullScreenMenu(Assets assets, MenuModel menu)
        {
            spriteBatch = Solids.SpriteBatchManager;
            this.assets = assets;
            this.model = menu;
        }

        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            // Grows by 0.064 per call, so it takes 16 calls to pass 1 and ends near 1.024.
            if (opacity < 1f)
            {
                opacity+= 0.064f;
            }

            // Closes 20% of the remaining gap per frame: going from 0 to 3 gives 0.6, then 1.08,
            // then 1.46, and easing stops once within 0.01.
            if (Math.Abs(selectionPositionFloat - selectionPosition) > 0.01f)
            {
                selectionPositionFloat = MathHelper.Lerp(selectionPositionFloat, selectionPosition, scrollFactor);
            }

            if (model.GetMenuItems != null)
            {
                // The seconds test is true on every frame during whole seconds 1, 6, 11 and so on,
                // so the list is reloaded repeatedly in those seconds, and also on every frame
                // until the first successful load.
                if ((int)gameTime.TotalGameTime.TotalSeconds % 5 == 1 || !gotMenuItems)
                {
                    // A throwing callback leaves the previous MenuItems in place.
                    try
                    {
                        model.MenuItems = model.GetMenuItems();
                        gotMenuItems = true;
                    }
                    catch
                    {

                    }
                }
            }

            return false;
        }

        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            Color opacityColor = Color.White * opacity;
            spriteBatch.StartBatch();
            spriteBatch.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black);

            // Number of 64-pixel rows that fit the screen height; the centred layout draws half
            // that many on each side of the selection.
            int numberOfItemsInDisplay = (int)(game.bottomEdge / 64f);

            if (!mouseMode)
            {
                // The centred layout anchors the selected row at x 140, half a row above the
                // vertical centre.
                Vector2 primeLoopPos = new Vector2(140, game.bottomEdge / 2f - 32);
                for (int i = modSelectedLoop - (numberOfItemsInDisplay / 2); i <= modSelectedLoop + (numberOfItemsInDisplay / 2); i++)
                {
                    int modCurrentSelection = MathHelpers.Modulo(i, model.MenuItems.Count);
                    // Indices before the first or past the last item are skipped, so the list does
                    // not wrap on screen even though the selection wraps.
                    if (i >= 0 && i < model.MenuItems.Count)
                    {
                        // Offset of item i from the eased position, in rows: with
                        // selectionPositionFloat 2.5 and i 3 the difference is -0.5, so the item
                        // sits 32 pixels below the anchor.
                        float interpolatedDiffance = MathHelpers.Modulo(selectionPositionFloat, model.MenuItems.Count) - i;
                        Vector2 menuItemPosition = primeLoopPos - (new Vector2(0, interpolatedDiffance * 64f));
                        DrawItem(modCurrentSelection, i, modSelectedLoop, game, primeLoopPos, menuItemPosition);
                    }

                }
            }
            else
            {
                // Mouse layout: rows start at y 96, one every 64 pixels, beginning at
                // mouseYScrollOffset.
                Vector2 primeLoopPos = new Vector2(140, 64);
                int modSelectedLoops = -1;
                for (int i = mouseYScrollOffset; i < mouseYScrollOffset + menuItemsThatWillFitOnScreen; i++)
                {
                    if (model.MenuItems.Count > i)
                    {
                        // Counts visible rows from zero, so the first drawn row lands at y 96
                        // whatever the scroll offset.
                        modSelectedLoops++;
                        int modCurrentSelection = i;
                        Vector2 menuItemPosition = new Vector2(140, 96 + modSelectedLoops * 64);
                        DrawItem(modCurrentSelection, modSelectedLoops, modSelectedLoop, game, primeLoopPos, menuItemPosition);
                    }
                }

                // Back button at (10,10) at quarter scale, half transparent unless hovered;
                // UpdateInput hit-tests the same corner with a 64-pixel square.
                Solids.SpriteBatchManager.SpriteBatch.Draw(assets.BackButton.GetTexture(), new Vector2(10, 10), null, hoveringBack ? Color.White : (Color.White * 0.5f), 0f, Vector2.Zero, 0.25f, SpriteEffects.None, 1f);

            }

            spriteBatch.EndBatch();
            return false;
        }

        /// <summary>
        /// Draws one item. loop compared with selectedLoop picks the image size, while
        /// modCurrentSelection compared with the modSelectedLoop field decides the highlight, the
        /// subtext and the push-down.
        /// </summary>
        private void DrawItem(int modCurrentSelection, int loop, int selectedLoop, SelbevexCoreGame game, Vector2 primeLoopPos, Vector2 menuItemPosition)
        {
            ContextMenuModel.MenuItem item = model.MenuItems[modCurrentSelection];

            // Unless back is hovered, items after the selected one move down a row to make room
            // for the 128-pixel-tall selected row.
            if (modCurrentSelection > modSelectedLoop && modCurrentSelection != -1 && !hoveringBack)
            {
                menuItemPosition += new Vector2(0, 64);
            }

            float opacity;
            if (modCurrentSelection == modSelectedLoop && modCurrentSelection != -1 && !hoveringBack)
            {
                Rectangle destinationRect = new Rectangle(0, (int)menuItemPosition.Y, game.rightEdge, 128);
                ExtendSpriteBatch.Draw(spriteBatch.SpriteBatch, assets.menuSelected, destinationRect, Color.White);
            }

            // Full brightness for the selected item and half for the others. Hovering back in
            // mouse mode dims every item, and disabled items are halved again, so a disabled
            // unselected item draws at 0.25.
            opacity = modCurrentSelection == modSelectedLoop ? 1.0f : 0.5f;

            if (mouseMode && hoveringBack)
            {
                opacity = 0.5f;
            }

            if (!item.Enabled)
            {
                opacity = opacity * .5f;
            }

            if (item.Image != null)
            {
                float aspect = ((float)item.Image.Width) / ((float)item.Image.Height);
                // The image is 48 pixels tall, or 110 for the row where loop equals selectedLoop;
                // width follows the aspect ratio, so a 2:1 image becomes 96 by 48.
                if (loop != selectedLoop)
                {
                    spriteBatch.SpriteBatch.Draw(item.Image, new Rectangle((int)(menuItemPosition.X) - 65, (int)(menuItemPosition.Y) + 15, (int)(aspect * 48), 48), Color.White * opacity);
                }
                else
                {
                    spriteBatch.SpriteBatch.Draw(item.Image, new Rectangle((int)(menuItemPosition.X) - 88, (int)(menuItemPosition.Y) + 5, (int)(aspect * 110), 110), Color.White * opacity);
                }
            }


            ExtendSpriteBatch.DrawString(spriteBatch.SpriteBatch, assets.largeText, item.Text, menuItemPosition + new Vector2(0f, 16f), Color.White * opacity, Color.Black * opacity);

            // Subtext appears only under the highlighted item, 70 pixels below its top.
            if (modCurrentSelection == modSelectedLoop && modCurrentSelection != -1 && !hoveringBack)
            {
                ExtendSpriteBatch.DrawString(spriteBatch.SpriteBatch, assets.textule, item.SubText, menuItemPosition + new Vector2(0f, 70f), Color.White * opacity, Color.Black * opacity);
            }

            if (item.CheckBox.HasValue)
            {
                spriteBatch.SpriteBatch.Draw(item.CheckBox.Value ? assets.checkboxon.GetTexture() : assets.checkboxoff.GetTexture(), menuItemPosition + new Vector2(-64, 12), Color.White * opacity);
            }

            // Numeric items show arrows at 70% of the screen width, with the value text 82 pixels
            // further right.
            if (item.NumericValue.HasValue)
            {
                spriteBatch.SpriteBatch.Draw(assets.menuarrows.GetTexture(), menuItemPosition + new Vector2(game.rightEdge * 0.7f, 12), Color.White * opacity);

                ExtendSpriteBatch.DrawString(spriteBatch.SpriteBatch, assets.textule, item.NumericValue.ToString(), menuItemPosition + new Vector2(game.rightEdge * 0.7f + 82, 48f), Color.White * opacity, Color.Black * opacity);
            }
        }

        /// <summary>
        /// Returns true for the back input, for a confirm while the back button is hovered, and for
        /// a confirm on an enabled item with CloseOnAction; otherwise it returns false.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            mouseMode = inputState.MouseActive;

            if (mouseMode)
            {
                // Row under the cursor: a mouse at y 200 with offset 0 gives (200-96)/64 = 1.625,
                // truncated to row 1.
                selectionPosition = (int)((inputState.CurrentState.MouseStatePosition.Y - 96f) / 64f + mouseYScrollOffset);
                hoveringBack = new Rectangle(10, 10, 64, 64).Contains(inputState.CurrentState.MouseStatePosition);

                // Rows available below the 96-pixel header, less a 64-pixel margin and one more
                // row: a 720-pixel screen gives floor(560/64) - 1 = 7.
                menuItemsThatWillFitOnScreen = (int)(Math.Floor(((game.bottomEdge - 64 - 96) / 64f)) - 1d);

                // Wheel scrolling applies only when the list is longer than the visible rows; the
                // offset stays between 0 and Count minus visible rows, so 10 items and 7 rows
                // allow offsets 0 to 3.
                if (model.MenuItems.Count > menuItemsThatWillFitOnScreen)
                {
                    if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown))
                    {
                        mouseYScrollOffset++;
                    }

                    if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp))
                    {
                        mouseYScrollOffset--;
                    }

                    if (mouseYScrollOffset < 0) mouseYScrollOffset = 0;
                    if (mouseYScrollOffset > model.MenuItems.Count - menuItemsThatWillFitOnScreen) mouseYScrollOffset = model.MenuItems.Count - menuItemsThatWillFitOnScreen;
                }
            }

            // Escape, gamepad B or mouse back returns before any selection handling.
            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.B, Key = Keys.Escape, MouseButton = MouseButtons.NavigateBack }))
            {
                return true;
            }

            if (inputState.CursorDown)
            {
                selectionPosition++;
            }

            if (inputState.CursorUp)
            {
                selectionPosition--;
            }

            // Mouse selection clamps at the list ends, while keyboard and gamepad selection wraps
            // from last to first and back.
            if (mouseMode)
            {
                if (selectionPosition >= model.MenuItems.Count)
                    selectionPosition = model.MenuItems.Count - 1;

                if (selectionPosition < 0)
                    selectionPosition = 0;

                // Hovering back overrides the row, so that in mouse mode no item is highlighted.
                if (hoveringBack)
                {
                    selectionPosition = -1;
                }
            }
            else
            {
                if (selectionPosition >= model.MenuItems.Count)
                    selectionPosition = 0;

                if (selectionPosition < 0)
                    selectionPosition = model.MenuItems.Count - 1;
            }

            modSelectedLoop = MathHelpers.Modulo(selectionPosition, model.MenuItems.Count);

            if (model.MenuItems.Count > 0)
            {
                // The item acted on is the wrapped selection, the same index stored in
                // modSelectedLoop.
                ContextMenuModel.MenuItem item = model.MenuItems[MathHelpers.Modulo(selectionPosition, model.MenuItems.Count)];


                // Right and left change a numeric item by +1 or -1 through its ChangeNumericValue
                // callback, if one is set.
                if (item.NumericValue.HasValue)
                {
                    if (inputState.CursorRight)
                    {
                        item.ChangeNumericValue?.Invoke(1);
                    }

                    if (inputState.CursorLeft)
                    {
                        item.ChangeNumericValue?.Invoke(-1);
                    }

                }

                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse }))
                {
                    // A confirm over the back button closes the menu instead of activating the
                    // item.
                    if (mouseMode && hoveringBack)
                    {
                        return true;
                    }

                    // Disabled items ignore confirm; enabled ones run Action and
                    // ActionWithPosition, each if set.
                    if (item.Enabled)
                    {
                        item.Action?.Invoke();
                        item.ActionWithPosition?.Invoke(item.VisualPosition);

                        if (item.CloseOnAction)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                // With no items, confirm only matters when the back button is hovered.
                if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.LeftMouse }))
                {
                    if (mouseMode && hoveringBack)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
