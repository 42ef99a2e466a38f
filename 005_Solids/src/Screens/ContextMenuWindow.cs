/*
 * Shows a full-screen tabbed menu. It dims the screen and draws a centred panel holding a title
 * bar, a row of tab buttons, a scrollable list of menu items, a scroll thumb and a status strip
 * along the bottom. Each tab is a delegate that builds a fresh menu model, and the tabs are stored
 * under their titles. Draw works out the layout every frame and records each item's rectangle,
 * whether the mouse is over an item, and which tab button it is over. UpdateInput then uses those
 * results for selection, tab switching, item actions and closing the window.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using selbevex.Helpers;
using selbevex.Screens;

namespace selbevex.Screens
{
    /// <summary>
    /// Draw and Update return false on every path. UpdateInput returns true only on the cancel,
    /// leave and close paths marked "quit handling", and once a closing action has finished.
    /// </summary>
    public class ContextWindow : IInputableScreen
    {
        private bool noActive = false;
        private readonly SpriteBatchManager spriteBatch;
        private readonly Assets assets;
        private ContextMenu.ContextMenuModel model;
        /// <summary>
        /// Once set, Draw stops drawing. UpdateInput then returns true as soon as the left mouse /
        /// A combo is no longer held down.
        /// </summary>
        private bool killMe = false;
        public bool IsActive { get; set; }
        /// <summary>
        /// Draw overwrites this every frame from the list height: (700 - 65 - 37 - 20) / 37 - 1 =
        /// 578 / 37 - 1 = 14. The starting value of 8 only applies to input handled before the
        /// first Draw.
        /// </summary>
        private int maxItems = 8;
        /// <summary>
        /// Index of the first item shown in the list.
        /// </summary>
        private int scrollOffset = 0;
        private Vector2 textOffset = new Vector2(10f, 4f);
        private Vector2 shadowOffset = new Vector2(10f, 10f);
        /// <summary>
        /// Index into model.ContextMenuItems, shared by mouse hover and keyboard or gamepad
        /// navigation.
        /// </summary>
        private int selectionPosition = 0;
        /// <summary>
        /// Fades in by 0.064 per Update and stops once it reaches 1 or more, which happens after 16
        /// calls (1.024).
        /// </summary>
        private float opacity = 0f;
        private bool firstUpdate = true;
        private string windowTitle = "";

        /// <summary>
        /// Each call builds a new model, so picking a tab gets items that reflect the state at that
        /// moment.
        /// </summary>
        public delegate ContextMenu.ContextMenuModel GetNewMenuModel();
        /// <summary>
        /// Keys are the models' TabTitle values, so two tabs with the same title make
        /// Dictionary.Add throw. The order in which the dictionary enumerates decides both the
        /// left-to-right button layout and the cycling order in UpdateInput.
        /// </summary>
        public Dictionary<string, GetNewMenuModel> tabDict = new Dictionary<string, GetNewMenuModel>();
        private List<GetNewMenuModel> tabDelegates;

        private string currentTab = "";
        /// <summary>
        /// Last known mouse position. It is updated only while the mouse is active, so hover tests
        /// in Draw use the stale position otherwise.
        /// </summary>
        private Vector2 mousePos;

        /// <summary>
        /// Calls each tab delegate once here, only to read its title. The first title becomes the
        /// current tab, but the list shown at first comes from the menu argument, not from that
        /// tab's delegate.
        /// </summary>
        public ContextWindow(Assets assets, ContextMenu.ContextMenuModel menu, List<GetNewMenuModel> tabs, string title)
        {
            spriteBatch = Solids.SpriteBatchManager;

            windowTitle = title;

            this.assets = assets;
            model = menu;
            tabDelegates = tabs;

            foreach (var t in tabs)
            {
                var newMenu = t();
                tabDict.Add(newMenu.TabTitle, t);
                if (currentTab == "")
                {
                    currentTab = newMenu.TabTitle;
                }
            }

            // Plays the click sound at half volume when the user setting for boops is enabled.
            if (SelbevexCoreGame.GameShortCut.UserSettings.MakeBoops) AudioHelpers.PlaySoundSafe("click", true, 0.5f);
        }

        /// <summary>
        /// Replaces the shown model and adds more tabs using the same title-keyed rule as the
        /// constructor. The current tab is kept unless none was set yet.
        /// </summary>
        public void PushNewTabs(ContextMenu.ContextMenuModel menu, List<GetNewMenuModel> tabs)
        {
            model = menu;
            foreach (var t in tabs)
            {
                var newMenu = t();
                tabDict.Add(newMenu.TabTitle, t);
                if (currentTab == "")
                {
                    currentTab = newMenu.TabTitle;
                }
            }
        }

        /// <summary>
        /// Defers model.Init to the first Update call. After that it advances the fade-in and
        /// pushes model.Position back inside the screen.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if (firstUpdate)
            {
                model.Init();
                firstUpdate = false;
            }

            if (opacity < 1)
            {
                opacity += 0.064f;
            }

            // Uses the unselected item texture's size as the size of one row. Nothing is clamped
            // if its width is zero.
            Vector2 aloneSize = assets.contextmenu_unselected.GetSize();
            if (aloneSize.X > 0)
            {
                // Height of the whole item stack. For example, 10 items at 37 px give 372 px.
                float height = aloneSize.Y * model.ContextMenuItems.Count + 2;
                Vector2 loc = model.Position + new Vector2(aloneSize.X, height);
                // Shifts left by the overflow. For example, with rightEdge 1280, X 1200 and width
                // 200, the right end is 1400, so X moves back 120 to 1080.
                if (loc.X > (game.rightEdge))
                {
                    model.Position = model.Position - new Vector2(loc.X - game.rightEdge, 0);
                }

                // Keeps the stack's bottom at least 40 px above the bottom edge, which leaves room
                // for the status strip.
                if (loc.Y > (game.bottomEdge - 40))
                {
                    model.Position = new Vector2(model.Position.X, game.bottomEdge - height - 40);
                }
            }

            return false;
        }

        private float topOppac = 0;
        private float bottomOppac = 0;

        private float itemHeight = 0;
        private float itemWidth = 0;

        private string isInTabButton = "";

        private string statusBar = "";

        /// <summary>
        /// Lays out a fixed 940 x 700 panel centred on screen. For example, on a 1920 x 1080 screen
        /// it sits at (490, 190), with a 45 px title bar and the item list starting 102 px below
        /// the panel's top.
        /// </summary>
        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            int winHeight = 700;

            if (killMe)
            {
                return false;
            }

            // A list shorter than one page never scrolls.
            if (model.ContextMenuItems.Count < maxItems)
            {
                scrollOffset = 0;
            }

            // The MacStyle flag selects which font draws the items.
            SpriteFont f =
                model.MacStyle
                    ? game.Assets.esfont
                    : game.Assets.textule;
            Solids.SpriteBatchManager.StartBatch();

            // itemHeight sets the row pitch. The width read on the next line is replaced by the
            // list width further down.
            itemHeight = assets.contextmenu_unselected.GetSize().Y;
            itemWidth = assets.contextmenu_unselected.GetSize().X;

            Vector2 center = new Vector2(game.rightEdge * 0.5f, game.bottomEdge * 0.666f);

            Rectangle window = new Rectangle(
                game.rightEdge / 2 - (940 / 2),
                game.bottomEdge / 2 - winHeight / 2,
                940,
                winHeight);

            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, window, Color.White * 0.8f);

            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                    new Rectangle(window.X, window.Y, window.Width, 45), Color.Purple * 0.8f);
            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.largeText, windowTitle,
                    new Vector2(window.X + 12, window.Y + 2), Color.White);

            // List area, inset 24 px on each side. It leaves 65 px for the title and gap plus one
            // 37 px row for the tabs, and 20 px below.
            Rectangle movable = new Rectangle(window.X + 24, window.Y + 65 + 37, window.Width - 48,
                winHeight - 65 - 37 - 20);

            maxItems = movable.Height / 37 - 1;
            itemWidth = movable.Width;
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, movable, Color.White);

            // Tab buttons are 200 px wide with 10 px gaps, sitting in the 37 px row just above the
            // list. The current tab is drawn fully white, other tabs half white, and the hovered
            // tab purple. isInTabButton is cleared and then set to the hovered tab's title for
            // UpdateInput to use.
            int ii = 0;
            isInTabButton = "";
            var tabWidth = 200;
            var tabOffset = 10;
            foreach (var tab in tabDict)
            {
                Rectangle tabButton = new Rectangle(window.X + 30 + ii * (tabOffset + tabWidth), movable.Y - 37, tabWidth, 37);
                Color color = Color.White;
                if (currentTab != tab.Key)
                {
                    color = Color.White * 0.5f;
                }

                if (tabButton.Contains(mousePos))
                {
                    color = Color.Purple;
                    isInTabButton = tab.Key;
                }

                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, tabButton, color);
                Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, tab.Key,
                    tabButton.ToVector2() + new Vector2(4, 4), Color.Black);
                ii++;
            }

            // Anchors the items to the list's top-left corner every frame, which replaces any
            // position set in Update or UpdateInput.
            model.Position = movable.ToVector2();

            topOppac = MathHelper.Lerp(topOppac, scrollOffset > 0 ? 1 : 0, 0.25f);
            // Clamps scrolling. A negative offset becomes 0, and a page running past the end steps
            // back one per frame. For example, with 20 items, 14 per page and offset 7, the page
            // would end at 21 > 20, so the offset becomes 6.
            if (scrollOffset < 0) scrollOffset = 0;
            if (scrollOffset + maxItems > model.ContextMenuItems.Count) scrollOffset--;

            int renderIndex = 0;

            // Cleared here and set when the mouse is over a drawn item. UpdateInput uses it to
            // treat clicks outside every item as leaving the menu.
            isInAMenu = false;
            var fullWidth = movable.Width;
            // Draws only the visible slice. renderIndex counts rows from the top of the list, not
            // item indices.
            for (int c = scrollOffset;
                c < System.Math.Min(model.ContextMenuItems.Count, scrollOffset + maxItems);
                c++)
            {
                if (c < model.ContextMenuItems.Count && c > -1)
                {
                    try
                    {
                        var menuItem = model.ContextMenuItems[c];

                        // Row position is Position.Y + row * itemHeight + 1. The highlight uses a
                        // fixed 37 px height, while the hit rectangle uses the texture height.
                        Vector2 loc = model.Position + new Vector2(0, renderIndex * itemHeight + 1);
                        Rectangle visualLoc = new Rectangle((int)loc.X, (int)loc.Y, movable.Width, 37);
                        var texUnit = (c == selectionPosition && !noActive)
                            ? assets.contextmenu_selected
                            : assets.contextmenu_unselected;
                        Color c_ = Color.Transparent;
                        Color c2_ = Color.Black;

                        var rect = new Rectangle((int)loc.X, (int)loc.Y, (int)itemWidth, (int)itemHeight);
                        // Stored so that ActionWithPosition can receive the item's on-screen
                        // rectangle.
                        menuItem.VisualPosition = rect;

                        if (selectionPosition == c)
                        {
                            c_ = new Color(0.1f, 0.1f, 0.1f);
                            c2_ = Color.White;
                        }

                        // Hovering moves the selection to that item, so the mouse and the keyboard
                        // share one selection index.
                        if (rect.Contains(mousePos))
                        {
                            selectionPosition = c;
                            isInAMenu = true;
                            c_ = new Color(0.1f, 0.1f, 0.1f);
                            c2_ = Color.White;
                        }

                        if (!menuItem.Enabled)
                        {
                            c2_ *= 0.5f;
                        }


                        // Unselected rows have a transparent background. Selected or hovered rows
                        // get a dark fill scaled by the fade-in opacity and 0.7.
                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, visualLoc, c_ * opacity * 0.7f);
                        Solids.SpriteBatchManager.SpriteBatch.DrawString(f, menuItem.Text, loc + textOffset + new Vector2(0, 2), c2_);

                        // Right-side markers: ">" for an item opening a further menu, "..." for
                        // items with sub-values (60 px from the right), a 28 px checkbox with a 15
                        // px fill when checked, and a numeric value right-aligned 10 px from the
                        // edge.
                        if (menuItem.GoesToFurtherMenu)
                        {
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(f, ">", (loc + textOffset) + new Vector2(fullWidth - 40, 2), c2_);
                        }

                        if (menuItem.MultiPointer >= 0)
                        {
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(f, "...", (loc + textOffset) + new Vector2(fullWidth - 60, 2), c2_);
                        }

                        if (menuItem.CheckBox.HasValue)
                        {
                            ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(visualLoc.X + visualLoc.Width - 55, visualLoc.Y + 4, 28, 28), c2_);

                            if (menuItem.CheckBox.Value)
                            {
                                Rectangle cLoc = new Rectangle(visualLoc.X + visualLoc.Width - 49, visualLoc.Y + 11, 15, 15);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, cLoc, c2_);
                            }
                        }

                        if (menuItem.NumericValue.HasValue)
                        {
                            Solids.SpriteBatchManager.SpriteBatch.DrawString(f, menuItem.NumericValue.ToString(), new Vector2((visualLoc.X + visualLoc.Width) - 10 - f.MeasureString(menuItem.NumericValue.ToString()).X, visualLoc.Y + textOffset.Y), c2_);
                        }

                        // The row counter is incremented inside the try block. An item that throws
                        // while drawing is skipped and does not take up a row.
                        renderIndex++;
                    }
                    catch
                    {
                    }
                }
            }

            if (scrollOffset + maxItems < model.ContextMenuItems.Count)
            {
                bottomOppac = MathHelper.Lerp(bottomOppac, 1, 0.25f);
            }
            else
            {
                bottomOppac = MathHelper.Lerp(bottomOppac, 0, 0.25f);
            }

            // Scroll thumb sized by the visible fraction of the list. For example, with 28 items,
            // 14 per page and 37 px rows: track 518, thumb 259, free travel 259. Offset 7 gives 7
            // / 14 = 0.5, so the thumb sits 129 px down and is drawn 251 px tall, 20 px in from
            // the list's right edge.
            if (model.ContextMenuItems.Count > maxItems)
            {
                float sliderSize = (itemHeight * maxItems);
                float actualSliderSize = sliderSize / ((float)model.ContextMenuItems.Count / maxItems);
                float actualMinusActualSliderSize = sliderSize - actualSliderSize;
                float offset = (float)scrollOffset / (float)(model.ContextMenuItems.Count - maxItems);
                float actualOffset = (actualMinusActualSliderSize) * offset;
                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(fullWidth - 20 + (int)model.Position.X, 4 + (int)actualOffset + (int)model.Position.Y, 16, (int)actualSliderSize - 8), Color.White * 0.5f);
            }

            DrawStatusBar(game);

            Solids.SpriteBatchManager.EndBatch();

            return false;
        }

        /// <summary>
        /// Draws a dark 30 px strip with a 1 px purple top line and the current item's SubText. It
        /// must be called between StartBatch and EndBatch, as Draw does.
        /// </summary>
        public void DrawStatusBar(SelbevexCoreGame game)
        {
            var height = 30;
            spriteBatch.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - height, game.rightEdge, height),
                new Color(new Vector3(.1f,.1f,.1f)));
            spriteBatch.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - height, game.rightEdge, 1),
                Color.Purple);
            var col = Color.White;
            spriteBatch.SpriteBatch.DrawString(assets.esfont, statusBar,
                new Vector2(5, game.bottomEdge - (height - 3)),
                col);
        }

        private bool isInAMenu = false;

        /// <summary>
        /// Steps in order: mouse position, the wait after a closing action, cursor and wheel
        /// movement, selection wrap and scroll-follow, sub-value cycling, cancel, confirm, status
        /// text, then tab cycling.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            if (inputState.MouseActive)
            {
                mousePos = inputState.CurrentState.MouseStatePosition;
            }
            
            if (killMe && !inputState.IsComboButtonDown(new ComboInput(mouseButton: MouseButtons.LeftMouse, key: null, gamePadButton: Buttons.A))) return true;

            if (inputState.CursorDown) selectionPosition++;
            if (inputState.CursorUp) selectionPosition--;

            noActive = false;

            if (inputState.MouseActive)
            {
                if (model.Position.Y < 20)
                {
                    model.Position = new Vector2(model.Position.X, 20);
                }
            }

            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp)) scrollOffset--;
            if (inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown)) scrollOffset++;

            // Selection wraps around. For example, with 10 items, moving down from 9 gives 10,
            // which becomes 0, and moving up from 0 gives -1, which becomes 9.
            if (selectionPosition > model.ContextMenuItems.Count - 1) selectionPosition = 0;
            if (selectionPosition < 0) selectionPosition = model.ContextMenuItems.Count - 1;


            // The scroll follows the selection by only one row per call, so the page catches up
            // with a jump over several calls.
            if (selectionPosition >= (scrollOffset + maxItems))
            {
                scrollOffset++;
            }

            if (selectionPosition < (scrollOffset))
            {
                scrollOffset--;
            }


            // Right arrow or right scroll cycles forward through the selected item's sub-values,
            // and left cycles back. This only applies to items whose MultiPointer is 0 or more.
            if (selectionPosition > -1 && model.ContextMenuItems[selectionPosition].MultiPointer >= 0 &&
                (inputState.IsComboButtonJustPressed(ComboButtons.RightScroll) || inputState.IsComboButtonJustPressed(ComboButtons.RightArrow))
            )
            {
                model.ContextMenuItems[selectionPosition].NextSubItem();
            }

            if (selectionPosition > -1 && model.ContextMenuItems[selectionPosition].MultiPointer >= 0 &&
                (inputState.IsComboButtonJustPressed(ComboButtons.LeftScroll) || inputState.IsComboButtonJustPressed(ComboButtons.LeftArrow))
            )
            {
                model.ContextMenuItems[selectionPosition].PreviousSubItem();
            }


            // Cancel is right mouse, Escape or gamepad B. In non-Mac style it also removes the
            // ContextMenu screens.
            if (inputState.IsComboButtonJustPressed(new ComboInput(mouseButton: MouseButtons.RightMouse, key: Keys.Escape,
                gamePadButton: Buttons.B)))
            {
                if (!model.MacStyle)
                {  
                    ScreenManager.RemoveScreenScreensOfType<ContextMenu>();
                }

                return true; // quit handling
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput(mouseButton: MouseButtons.LeftMouse, key: Keys.Enter, gamePadButton: Buttons.A)) && !noActive)
            {
                // A mouse click that is not on an item either switches to the hovered tab by
                // rebuilding its items, or leaves the menu when it hit no tab at all.
                if (inputState.MouseActive && !isInAMenu)
                {
                    if (!string.IsNullOrWhiteSpace(isInTabButton))
                    {
                        var menu = tabDict[isInTabButton]();
                        model.ContextMenuItems = menu.ContextMenuItems;
                        currentTab = isInTabButton;
                    }
                    else
                    {
                        ScreenManager.RemoveScreenScreensOfType<ContextMenu>(); // LEAVE MENU

                        return true; // quit handling
                    }
                }

                // A tab click skips this block, so switching tabs never also fires an item action.
                // Disabled items ignore confirm. Action runs before ActionWithPosition, and any
                // exception from either is written to debug output.
                if (string.IsNullOrWhiteSpace(isInTabButton))
                {
                    // SELECT ACTION
                    try
                    {
                        var mi = model.ContextMenuItems[selectionPosition];
                        if (mi.Enabled)
                        {
                            mi.Action?.Invoke();
                            mi.ActionWithPosition?.Invoke(mi.VisualPosition);
                            // CloseOnAction only marks this window to close. CloseAllOnAction also
                            // removes every menu screen immediately.
                            if (mi.CloseOnAction)
                            {
                                killMe = true;
                            }

                            if (mi.CloseAllOnAction)
                            {
                                killMe = true;
                                ScreenManager.RemoveAllMenus();
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e.Message);
                    }
                }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput(mouseButton: MouseButtons.LeftMouse, key: Keys.Enter, gamePadButton: Buttons.A)) &&
                noActive)
            {
                if (!model.MacStyle)
                {
                    ScreenManager.RemoveAllMenus(); // LEAVE MENU

                    return true; // quit handling
                }

                killMe = true;
            }

            try
            {
                // Shows the selected item's SubText, or clears the text when there is none or the
                // list is empty. If this throws, the previous text stays.
                if (model.ContextMenuItems.Count > 0 && model.ContextMenuItems[selectionPosition].SubText != null)
                {
                    statusBar = model.ContextMenuItems[selectionPosition].SubText;
                }
                else
                {
                    statusBar = "";
                }
            }
            catch
            {
            }

            bool switchedTab = false;

            // Moves to the next tab in key order and wraps around. For example, with three tabs,
            // index 2 goes back to 0, and scrolling left from 0 goes to 2.
            if (inputState.ScrollRight)
            {
                int currentTabIndex = tabDict.GetKeyIndex(currentTab);
                currentTabIndex++;
                if (currentTabIndex >= tabDict.Count) currentTabIndex = 0;
                currentTab = tabDict.Keys.ToArray()[currentTabIndex];
                switchedTab = true;
            }

            if (inputState.ScrollLeft)
            {
                int currentTabIndex = tabDict.GetKeyIndex(currentTab);
                currentTabIndex--;
                if (currentTabIndex < 0) currentTabIndex = tabDict.Count - 1;
                currentTab = tabDict.Keys.ToArray()[currentTabIndex];
                switchedTab = true;
            }

            // Only the item list is replaced; Position, MacStyle and the current selection are
            // kept. An out-of-range selection is pulled back into range by the wrap on the next
            // call.
            if (switchedTab)
            {
                var menu = tabDict[currentTab]();
                model.ContextMenuItems = menu.ContextMenuItems;
            }

            return false;
        }
    }
}
