/*
 * Lets the user pick one loop, and optionally one of its four quarters, from the packs of a single
 * channel type, auditioning each choice as soon as it changes. UpdateInput only moves the raw
 * integers selectedPack, selectedLoop and selectedSlice. Update reduces them against the pack and
 * loop counts, resolves selectedActualPack and selectedLoopModel, and restarts the audition. Draw
 * eases float copies of the indices to animate two scrolling strips, and records the hovered
 * quarter in mousedSlice, which the next UpdateInput reads on a left click. Confirming hands the
 * choice to insertAction, and both confirm and back return true so the screen manager drops the
 * screen.
 */
using CSCore.DSP;
using selbevex;
using selbevex2;
using dorvezo.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BriroLin;
using MoreLinq;
using NGPackStorage;
using System;
using System.Linq;
using static TouchScreenTest2.IMControl;

namespace dorvezo.Screens
{
    public class InsertLoopScreen : IInputableScreen
    {
        private readonly ExtendedSpriteBatch spriteBatch;
        private readonly Assets assets;
        string channelType;
        ChannelTypeModel actualChannel;
        /// <summary>
        /// selectedPack reduced with MathHelpers.Modulo against the pack count; Draw compares it
        /// with each carousel slot to find the highlighted pack.
        /// </summary>
        int selectedModPack = 0;

        NGLoopModel selectedLoopModel = null;
        NGPackModel selectedActualPack = null;
        private Action<InsertModel> insertAction;
        private SpriteFont packNameFont;
        
        /// <summary>
        /// Result passed to insertAction: Slice is the screen's selectedSlice as it stands (0 to
        /// 4), with the chosen loop object, its Id and the owning pack's PackId.
        /// </summary>
        public class InsertModel
        {
            public int Slice { get; set; }
            public NGLoopModel LoopModel { get; set; }
            public Guid Loop { get; set; }
            public Guid Pack { get; set; }
            public InsertModel()
            {
            }
        }

        /// <summary>
        /// The selected pack and loop are raw counters that are never clamped, so scrolling past
        /// the end keeps counting and only the Modulo in Update and Draw maps them onto a real
        /// index.
        /// </summary>
        int selectedPack = 0;
        int selectedLoop = 0;
        /// <summary>
        /// Animated positions that trail the integer indices; Draw places every row and panel
        /// relative to these, so the strips glide instead of jumping.
        /// </summary>
        float selectedLoopFloat = 0;
        float selectedPackFloat = 0;
        /// <summary>
        /// Layout sizes in pixels: pack panels are 444 by 222, and loop rows are 192 high.
        /// panelHeight also splits the mouse wheel between the pack strip above and the loop list
        /// below.
        /// </summary>
        int panelWidth = 444;
        int panelHeight = 222;
        int itemHeight = 192;
        /// <summary>
        /// 0 means no quarter is picked; 1 to 4 select quarters 0 to 3 of the loop, which is why
        /// Audition and Draw subtract one.
        /// </summary>
        int selectedSlice = 0;
        /// <summary>
        /// Stays -1 until Update has resolved a loop; afterwards it is the wrapped index of the
        /// selected loop within the current pack.
        /// </summary>
        int modSelectedLoop = -1;
        /// <summary>
        /// Each Update moves a float position 20 percent of the remaining distance. Going from 0 to
        /// 1 gives 0.2, 0.36, 0.488 and so on, until the gap drops to 0.01 or less.
        /// </summary>
        float scrollFactor = 0.2f;
        string showArist;
        bool mouseMode;
        Vector2 mousePoint;
        
        /// <summary>
        /// The loop and slice that were last submitted for playback; Update compares them with the
        /// current selection to decide whether to audition again.
        /// </summary>
        NGLoopModel auditioningLoop = null;
        int auditioningSlice = -1;
        int auditioningPack = -1;
        /// <summary>
        /// When pack, loop and slice are all given, the screen opens on that selection. The channel
        /// type is matched by case-insensitive name, and First throws if none matches. The
        /// positions are found with IndexOf, and the slice is stored plus one to fit the one-based
        /// quarter numbering.
        /// </summary>
        public InsertLoopScreen(ExtendedSpriteBatch spriteBatch, Assets assets, string channelType, Guid? pack, Guid? loop, int? slice, Action<InsertModel> insertAction)
        {
            this.spriteBatch = spriteBatch;
            this.assets = assets;
            this.channelType = channelType;
            this.insertAction = insertAction;
            packNameFont = assets.textule;

            if (pack.HasValue && loop.HasValue && slice.HasValue)
            {
                if (actualChannel == null)
                {
                    actualChannel = Game1.GameShortCut.NGPackStorage.ChannelTypes.First(x => x.Name.ToLower() == channelType.ToLower());
                }

                var actualPack = actualChannel.Packs.FirstOrDefault(x => x.PackId == pack.Value);
                this.selectedPack = actualChannel.Packs.IndexOf(actualPack);
                var actualLoop = actualPack.Loops.FirstOrDefault(x => x.Id == loop.Value);
                this.selectedLoop = actualPack.Loops.IndexOf(actualLoop);
                this.selectedSlice = slice.Value + 1;
            }
        }


        // audition
        DynamicSoundEffectInstance auditionInstance = new DynamicSoundEffectInstance(44100, AudioChannels.Stereo);
        /// <summary>
        /// Quarter index from 0 to 3 under the mouse during the last Draw, or null. Draw resets it
        /// every frame, so a click only acts on what was hovered in the frame just drawn.
        /// </summary>
        private int? mousedSlice = null;

        /// <summary>
        /// Stops the current preview and plays the given selection in a fresh 44.1 kHz stereo
        /// instance. Slice 0 requests segment 0 with the last flag true; slices 1 to 4 request
        /// segment slice minus one with that flag false.
        /// </summary>
        private void Audition(NGLoopModel loop, int slice, Game1 game)
        {
            auditionInstance?.Stop();

            auditionInstance = new DynamicSoundEffectInstance(44100, AudioChannels.Stereo);

            GC.Collect(4);

            if (slice == 0)
                auditionInstance.SubmitBuffer(loop.GetSliceAsByteArray(0, game.MasterSong.BPM, game.GraphicsDevice, game.MasterSong.TimeStretch, game.MasterSong.FFT, game.MasterSong.Normalize, game.pixel, ref game.NGPackStorage.NonDrawActions, NGLoopModel.ChannelRequired.Stereo, false, true));
            else
            {
                var buffer = loop.GetSliceAsByteArray(slice - 1, game.MasterSong.BPM, game.GraphicsDevice, game.MasterSong.TimeStretch, game.MasterSong.FFT, game.MasterSong.Normalize, game.pixel, ref game.NGPackStorage.NonDrawActions, NGLoopModel.ChannelRequired.Stereo, false, false);

                // Only the quarter path checks for a missing buffer. Without one nothing is
                // queued, but the instance still starts and the loop and slice are still recorded,
                // so Update does not request this selection again.
                if (buffer != null)
                {
                    auditionInstance.SubmitBuffer(buffer);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("no really, why yo like this?");
                }
            }

            auditionInstance.Play();

            // The volume comes from the user's audition setting and is reapplied to every new
            // instance.
            auditionInstance.Volume = game.Settings.AuditionVolume;
            auditioningLoop = loop;
            auditioningSlice = slice;
        }


        public bool UpdateInput(GameTime gameTime, Game1 game, StateAwareInputState inputState)
        {
            this.mouseMode = inputState.MouseActive;
            // When the mouse is inactive the point is parked at (-1, -1), so no hover test in Draw
            // can match it.
            this.mousePoint = mouseMode ? inputState.CurrentState.MouseState.Position.ToVector2() : new Vector2(-1, -1);

            if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
            {
                if (this.mousedSlice != null)
                {
                    // Clicking the first quarter while the first quarter is already selected
                    // clears the quarter choice. For example, with selectedSlice 1 a click on
                    // quarter 0 gives 0, and with selectedSlice 3 the same click gives 1.
                    if (this.selectedSlice == 1 && this.mousedSlice.Value == 0)
                    {
                        this.selectedSlice = 0;
                    }
                    else
                    {
                        this.selectedSlice = this.mousedSlice.Value + 1;
                    }
                }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Escape }))
            {
                auditionInstance.Stop();
                return true;
            }

            // Shoulder buttons, Q or E, or the wheel with the pointer above panelHeight step
            // through packs; the wheel below panelHeight steps through loops. A pointer exactly on
            // y = 222 matches neither.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.LeftShoulder, Key = Keys.Q }) ||
              (mouseMode && (mousePoint.Y < panelHeight) && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown)))
            {
                selectedPack--;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.RightShoulder, Key = Keys.E }) || 
                (mouseMode && (mousePoint.Y < panelHeight) && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp)))
            {
                selectedPack++;
            }

            if (inputState.CursorDown || inputState.ScrollDown || (mouseMode && (mousePoint.Y > panelHeight) && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown)))
            {
                selectedLoop++;
            }

            if (inputState.CursorUp || inputState.ScrollUp || (mouseMode && (mousePoint.Y > panelHeight) && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp)))
            {
                selectedLoop--;
            }
            if (inputState.CursorRight || inputState.ScrollRight)
            {
                selectedSlice++;
            }
            if (inputState.CursorLeft || inputState.ScrollLeft)
            {
                selectedSlice--;
            }
            // Left and right wrap the slice around the range 0 to 4: stepping right from 4 reaches
            // 5 and becomes 0, and stepping left from 0 becomes 4.
            if (selectedSlice < 0)
            {
                selectedSlice = 4;
            }
            if (selectedSlice > 4)
            {
                selectedSlice = 0;
            }

            // Confirm reads selectedLoopModel and selectedActualPack, which only Update fills in,
            // so this relies on Update having run at least once before input.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.RightMouse }))
            {
                auditionInstance.Stop();
                insertAction?.Invoke(new InsertModel { Slice = selectedSlice, Loop = selectedLoopModel.Id, LoopModel = selectedLoopModel, Pack = selectedActualPack.PackId });
                return true;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Escape, MouseButton = MouseButtons.NavigateBack  }))
            {
                auditionInstance.Stop();
                return true;
            }
            this.showArist = inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.Y, Key = Keys.I }) ? selectedActualPack.Author  : "";

            return false;
        }

        public bool Update(GameTime gameTime, Game1 game)
        {


            // The channel type is resolved lazily from the live game instance when the constructor
            // was not given a starting selection.
            if (actualChannel == null)
            {
                actualChannel = game.NGPackStorage.ChannelTypes.First(x => x.Name.ToLower() == channelType.ToLower());
            }

            if (Math.Abs(selectedPackFloat - selectedPack) > 0.01f)
            {
                selectedPackFloat = MathHelper.Lerp(selectedPackFloat, selectedPack, scrollFactor);
            }
            if (Math.Abs(selectedLoopFloat - selectedLoop) > 0.01f)
            {
                selectedLoopFloat = MathHelper.Lerp(selectedLoopFloat, selectedLoop, scrollFactor);
            }
            // The pack index is reduced against the current pack count on every frame, so a
            // changed pack list is picked up without resetting the counters.
            selectedModPack = MathHelpers.Modulo(selectedPack, actualChannel.Packs.Count);

            if (selectedModPack < actualChannel.Packs.Count)
            {
                selectedActualPack = actualChannel.Packs[selectedModPack];
                // The loop counter is reduced against the loop count of whichever pack is now
                // selected, so switching packs keeps the same raw counter but can land on a
                // different loop.
                modSelectedLoop = MathHelpers.Modulo(selectedLoop, actualChannel.Packs[selectedModPack].Loops.Count);
                selectedLoopModel = actualChannel.Packs[selectedModPack].Loops[modSelectedLoop];
                // The loop is compared by reference, so the audition restarts only when the loop
                // or the slice actually changes rather than on every frame.
                if (selectedSlice != auditioningSlice || selectedLoopModel != auditioningLoop)
                {
                    Audition(selectedLoopModel, selectedSlice, game);
                }
            }
            return false;
        }

        public bool Draw(GameTime gameTime, Game1 game)
        {
            // Nothing is drawn until Update has resolved a pack.
            if (selectedActualPack == null)
            {
                return false;
            }

            mousedSlice = null;

            spriteBatch.Begin("Draw", 245);
            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black);

            var centerPos = new Vector2((game.rightEdge / 2f) - (panelWidth / 2f), 0);

            // The number of pack slots across the screen, plus two so that partly visible panels
            // at the edges are drawn. At a width of 1920 this gives 4 + 2 = 6, and the loop below
            // then covers selectedPack-3 to selectedPack+3.
            var itemCount = (game.rightEdge / panelWidth) + 2;
            // The number of loop rows that fit below the pack strip. At a height of 1080 this
            // gives (1080 - 222) / 192 = 4, so rows selectedLoop-2 to selectedLoop+2 are drawn.
            var selectedLoopCount = (game.bottomEdge - panelHeight) / itemHeight;
            var origin = new Vector2(40, (game.bottomEdge / 2f) - 32);

            // draw loops
            for (var i = selectedLoop - (selectedLoopCount / 2); i <= selectedLoop + (selectedLoopCount / 2); i++)
            {
                var modI = MathHelpers.Modulo(i, selectedActualPack.Loops.Count);

                // Each row sits at origin offset by its distance from the animated position. For
                // example, with selectedLoopFloat at 3.5, row 4 gets posOff -0.5 and is drawn 96
                // px below origin.
                var posOff = selectedLoopFloat - i;

                var localPos = origin - new Vector2(0 , posOff * itemHeight);

                var packModel = selectedActualPack.Loops[modI];

                var waveImage = packModel.HighResolutionWaveImage;

                if (waveImage != null)
                {
                    var targetRect = new Rectangle(0, (int)localPos.Y, game.rightEdge, itemHeight);

                    if (modI == modSelectedLoop)
                    {
                        spriteBatch.Draw(game.pixel, targetRect, null, actualChannel.Color * 0.4f);

                        spriteBatch.Draw(waveImage, targetRect, null, actualChannel.Color);
                    }
                    else
                    {
                        spriteBatch.Draw(waveImage, targetRect, null, Color.White * 0.1f);
                    }
                    if (modI == modSelectedLoop)
                    {
                        // The selected row is split into four equal quarters. The hovered quarter
                        // is tinted purple and recorded for the next click; the others are
                        // darkened unless they are the chosen one or no quarter is chosen.
                        for (int j = 0; j < 4; j++)
                        {
                            var sliceColor = Color.Black;

                            var sliceRect = new Rectangle(j * (game.rightEdge / 4), targetRect.Y, game.rightEdge / 4, itemHeight);

                            if (mouseMode && sliceRect.Contains(mousePoint))
                            {
                                mousedSlice = j;
                                sliceColor = Color.Purple;
                                spriteBatch.Draw(game.pixel, sliceRect, sliceColor * 0.5f);

                            }
                            else if (selectedSlice - 1 != j && selectedSlice != 0)
                            {
                                spriteBatch.Draw(game.pixel, sliceRect, Color.Black * 0.9f);
                            }
                        }
                    }
                }

                var alpha = modI == modSelectedLoop ? 1.0f : 0.5f;
                spriteBatch.DrawString(assets.uberlargeText, packModel.Name, localPos, Color.White * alpha, Color.Black * alpha);
            }
            // This black band is painted after the loop rows, so rows scrolled up into the top
            // strip are hidden behind the pack carousel.
            spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, panelHeight), Color.Black);

            // draw packs
            if (actualChannel.Packs.Count > 1)
            {
                for (var i = selectedPack - (itemCount / 2); i <= selectedPack + (itemCount / 2); i++)
                {
                    // With fewer packs than slots, the wrapped index makes the same pack repeat
                    // around the carousel, and every copy of the selected pack is highlighted.
                    var modI = MathHelpers.Modulo(i, actualChannel.Packs.Count);

                    var packModel = actualChannel.Packs[modI];

                    var posOff = selectedPackFloat - i;

                    var localPos = centerPos - new Vector2(posOff * panelWidth, 0);
                    var packRect = new Rectangle((int)localPos.X, (int)localPos.Y, panelWidth, panelHeight);
                    var packColor = modI == this.selectedModPack ? Color.White : Color.White * 0.4f;
                    if (packModel.PackImage != null)
                    {
                        spriteBatch.Draw(packModel.PackImage, packRect, packColor);
                    }

                    var highlightTex = modI == this.selectedModPack ? assets.IMSelected : assets.IMUnselected;

                    spriteBatch.Draw(highlightTex, packRect, actualChannel.Color * 0.5f);

                    

                    var alpha = modI == this.selectedModPack ? 1.0f : 0.5f;
                    // Underscores become line breaks, and centring uses the measured width of the
                    // whole multi-line string. The name is drawn only when the pack has no image.
                    var name = packModel.NameWithControlChars.Replace("_", "\r\n");
                    var measure = packNameFont.MeasureString(name);
                    var titleOff = new Vector2(panelWidth / 2f - measure.X / 2, panelHeight / 3f);
                    
                    if (packModel.PackImage == null)
                    {
                        spriteBatch.DrawString(packNameFont, name, titleOff + localPos, Color.White * alpha, Color.Black * alpha);
                    }

                    if (!string.IsNullOrWhiteSpace(packModel.Author))
                    {
                        if(packModel.ArtistImageMini != null)
                        {
                            spriteBatch.Draw(packModel.ArtistImageMini, (localPos) + new Vector2(panelWidth -96, panelHeight -64), Color.White * alpha);
                        }
                        var nameMeasure = packNameFont.MeasureString(packModel.Author);
                        var nameOffset = new Vector2(panelWidth - nameMeasure.X - 10, panelHeight - nameMeasure.Y -10);
                        spriteBatch.DrawString(packNameFont, packModel.Author, nameOffset + localPos, Color.White * alpha, Color.Black * alpha);
                        if (modI == this.selectedModPack)
                        {
                            spriteBatch.Draw(assets.ybutton, nameOffset + localPos - new Vector2(48, 2), Color.White * alpha );
                        }
                    }
                    var border = modI == this.selectedModPack ? assets.IMSelectedBorder : assets.IMUnselectedBorder;
                    spriteBatch.Draw(border, packRect, Color.White);
                }
                // Black gradients over the outer 256 px on each side fade out the edge panels.
                spriteBatch.Draw(assets.SideGradient, new Rectangle(0, 0, 256, panelHeight), null, Color.Black, 0, Vector2.Zero, SpriteEffects.None, 0);
                spriteBatch.Draw(assets.SideGradient, new Rectangle(game.rightEdge - 256, 0, 256, panelHeight), null, Color.Black, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);

                spriteBatch.Draw(assets.xmb_left_button, centerPos + new Vector2(-68, panelHeight));

                spriteBatch.Draw(assets.xmb_right_button, centerPos + new Vector2(panelWidth, panelHeight));

                if (!string.IsNullOrWhiteSpace(showArist))
                {
                    // The overlay dims the whole screen to 97 percent black and centres the artist
                    // image; it appears only while the button is held and the pack has an
                    // ArtistImage.
                    if (selectedActualPack.ArtistImage != null)
                    {
                        spriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * 0.97f);
                        spriteBatch.Draw(selectedActualPack.ArtistImage, new Vector2(game.rightEdge / 2f - selectedActualPack.ArtistImage.Width / 2f, game.bottomEdge / 2f - selectedActualPack.ArtistImage.Height / 2f), Color.White);
                    }
                }
            }
            spriteBatch.End("Draw", 390);
            return false;
        }
    }
}
