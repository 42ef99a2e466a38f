/*
 * Shows a full-screen picker for inserting a loop, or one quarter slice of it, from the packs of
 * one channel type. A strip of pack tiles runs along the top, and below it a vertical list of the
 * selected pack's loops, each row split into four waveform quarters. UpdateInput turns keys, pad
 * buttons and mouse clicks into changes to unbounded pack, loop and slice counters. Update wraps
 * those counters into list indices, eases float copies toward them for scrolling, and starts
 * automatic auditions. Draw renders from that state and records the hit rectangles and hovered
 * slice that the next UpdateInput reads, so input always acts on the previous frame's layout.
 * Confirming stops any audition and hands an InsertModel to the callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static selbevex.TextureStorage;
using Xbox360Game4;
using System.Threading.Tasks;
using selbevex.Helpers;
using selbevex.Screens.Menus;
using static global::valleVio.DataModels;
using MoreLinq;

namespace selbevex.Screens
{
    public class InsertLoopScreen : IInputableScreen
    {
        /// <summary>
        /// Product record for the channel, found by ProductId in the background-loaded product list
        /// once that list arrives; it stays null until then, and the details and creator actions do
        /// nothing while it is null.
        /// </summary>
        private NGProductExtended selectedProduct;
        private readonly Assets assets;
        private string channelType;
        /// <summary>
        /// Channel whose packs are browsed, matched case-insensitively by name against channelType;
        /// First throws if no channel has that name.
        /// </summary>
        NGPackStorage.ChannelTypeModel actualChannel;
        /// <summary>
        /// Wrapped index of the selected pack, recomputed from selectedPack in each Update.
        /// </summary>
        int selectedModPack;
        NGPackStorage.NGLoopModel selectedLoopModel;
        NGPackStorage.NGPackModel selectedActualPack;
        /// <summary>
        /// Payload passed to insertAction on confirm. Slice is selectedSlice: 0 means the whole
        /// loop and 1 to 4 mean quarters one to four.
        /// </summary>
        public class InsertModel
        {
            public int Slice { get; set; }
            public NGPackStorage.NGLoopModel LoopModel { get; set; }
            public Guid Loop { get; set; }

            public Guid Pack { get; set; }

            public Guid BetterLoop { get; set; }
        }
        Action<InsertModel> insertAction;
        SpriteFont packNameFont;
        string showArist;
        List<NGProductExtended> allProducts;
        /// <summary>
        /// Field initializers run before this body, so the pack, loop and slice positions set here
        /// are not reset by the defaults declared further down.
        /// </summary>
        public InsertLoopScreen(Assets assets, string channelType, Guid? pack, Guid? loop, int? slice, Action<InsertModel> insertAction)
        {
            this.assets = assets;
            this.channelType = channelType;
            this.insertAction = insertAction;
            packNameFont = assets.textule;


            try
            {
                // The product list loads on a worker task and is assigned to allProducts whenever
                // it finishes; Update polls for it, so the screen works before it arrives.
                Task.Factory.StartNew(() => allProducts = SelbevexCoreGame.GameShortCut.ValleVio.GetExtendedProducts());
            }
            catch
            { }

            // Preselection happens only when all three of pack, loop and slice are given;
            // otherwise the screen opens at the first pack, first loop and whole-loop slice.
            if (pack != null && loop != null && slice != null)
            {
                if (actualChannel == null)
                {
                    actualChannel = SelbevexCoreGame.GameShortCut.NGPackStorage.ChannelTypes.First(x => x.Name.ToLower() == channelType.ToLower());
                }
                var actualPack = actualChannel.Packs.FirstOrDefault(x => x.PackId == pack.Value);
                // Ids are converted to list positions because the pack and loop counters index the
                // channel's Packs and the pack's Loops lists.
                this.selectedPack = actualChannel.Packs.IndexOf(actualPack);
                var actualLoop = actualPack.Loops.FirstOrDefault(x => x.Id == loop.Value);
                this.selectedLoop = actualPack.Loops.IndexOf(actualLoop);
                // The incoming slice is shifted up by one, so an incoming 0 selects the first
                // quarter (selectedSlice 1), while selectedSlice 0 is kept for the whole loop.
                this.selectedSlice = slice.Value + 1;

            }


        }

        /// <summary>
        /// selectedPack and selectedLoop are unbounded counters that key and wheel presses move up
        /// or down freely; Update and Draw wrap them into list indices with MathHelpers.Modulo.
        /// </summary>
        int selectedPack = 0;
        private int selectedLoop = 0;
        /// <summary>
        /// Float copies that trail the integer counters and drive scroll positions in Draw, so
        /// moving the selection slides the list instead of jumping.
        /// </summary>
        private float selectedLoopFloat = 0f;
        private float selectedPackFloat = 0f;
        /// <summary>
        /// Pack tiles are panelWidth by panelHeight, and each loop row is itemHeight tall. The
        /// mouse wheel acts on packs above panelHeight and on loops below it.
        /// </summary>
        private int panelWidth = 444;
        private int panelHeight = 222;
        private int itemHeight = 192;
        /// <summary>
        /// 0 selects the whole loop; 1 to 4 select a quarter. UpdateInput wraps it within 0 to 4.
        /// </summary>
        private int selectedSlice = 0;

        /// <summary>
        /// Hit areas returned by the drawing helpers in the latest Draw and tested in the next
        /// UpdateInput; before the first Draw they are empty default rectangles.
        /// </summary>
        private Rectangle loopingRect;
        private Rectangle packInfoRect;
        private Rectangle packLeftRect;
        private Rectangle packRightRect;
        private Rectangle artistInfoRect;
        private Rectangle auditionRect;
        private Rectangle auditionOnSelectRect;

        private bool inAuditionRect;
        private bool inLoopingRect;
        private bool inPackInfoRect;
        private bool inPackLeftRect;
        private bool inPackRightRect;
        private bool inArtistInfoRect;
        private bool inAuditionOnSelectRect;

        /// <summary>
        /// The effect and instance for the current audition; StopAudition disposes both.
        /// </summary>
        private SoundEffect auditionSoundEffect;
        private SoundEffectInstance auditionSoundEffectInstance;
        /// <summary>
        /// auditionLength is the audition's length in stereo sample frames; auditionStartPixel and
        /// auditionWidth give the horizontal span the progress overlay covers.
        /// </summary>
        int auditionLength;
        int auditionStartPixel;
        int auditionWidth;
        /// <summary>
        /// Loop and slice of the last audition started. Update compares them with the selection so
        /// an automatic audition starts once per change and not on every frame; the -1 start value
        /// makes the first selection differ.
        /// </summary>
        NGPackStorage.NGLoopModel auditioningLoop = null;
        int auditioningSlice = -1;
        int auditioningPack = -1;

        public bool IsActive { get; set; }

        private bool mouseMode;
        private Vector2 mousePoint;
        private BasicEffect insertScreenBasicEffect;

        /// <summary>
        /// Does nothing when no instance exists. Otherwise it stops playback if needed, then
        /// disposes both the instance and the effect, so each audition's buffer is released before
        /// a new one is made.
        /// </summary>
        void StopAudition()
        {
            if (auditionSoundEffectInstance != null)
            {
                if (auditionSoundEffectInstance.State != SoundState.Stopped)
                {
                    auditionSoundEffectInstance.Stop();
                }
                auditionSoundEffectInstance.Dispose();
                auditionSoundEffect.Dispose();
                auditionSoundEffectInstance = null;
            }
        }
        public void DrawStatusBar(SelbevexCoreGame game)
        {
            // The bar needs the master song and its length; without them nothing is drawn.
            if (game?.MasterSong?.SongLengthTimeSpan is null)
                return;
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 30), new Color(new Vector3(0.1f, 0.1f, 0.1f)));
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, game.bottomEdge - 30, game.rightEdge, 1), Color.Purple);

            var bottomBar = $"{game.MasterSong.Name} - {game.MasterSong.Author} - BPM:{game.MasterSong.BPM}";
            // The "g" TimeSpan text is cut at the first '.', which drops the fractional seconds,
            // e.g. "0:03:25.5" becomes "0:03:25".
            bottomBar += " - " + game.MasterSong.SongLengthTimeSpan.ToString("g").Split(new char[] { '.' }).First() + " Mode: Insert ";
            bottomBar += $" Loops in RAM: {NGPackStorageEngine.WrappedCache.Count}";
            // In mouse mode the text moves 30 pixels right.
            Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, bottomBar, new Vector2(5 + (mouseMode ? 30 : 0), game.bottomEdge - 27), Color.White);
        }

        void Audition(NGPackStorage.NGLoopModel loop, int slice, SelbevexCoreGame game)
        {
            // Channels whose ProductId equals Solids.VizGuid have no audio to audition, so the
            // call is a no-op for them.
            if (actualChannel.ProductId != Solids.VizGuid)
            {
                StopAudition();
                byte[] tempLoop;
                // Slice 0 plays the whole cached loop across the full width; slices 1 to 4 fetch
                // the cached slice slice - 1 and cover one quarter of the width. With rightEdge
                // 1280 and slice 3, the overlay starts at 1280 / 4 * 2 = 640 and is 320 wide.
                if (slice == 0)
                {
                    tempLoop = NGPackStorageEngine.GetCachedLoop(SelbevexCoreGame.GameShortCut.MasterSong, loop, NGPackStorage.NGLoopModel.ChannelRequired.Stereo);
                    auditionStartPixel = 0;
                    auditionWidth = game.rightEdge;
                }
                else
                {
                    tempLoop = NGPackStorageEngine.GetCachedSlice(SelbevexCoreGame.GameShortCut.MasterSong, loop, slice - 1, NGPackStorage.NGLoopModel.ChannelRequired.Stereo);
                    auditionStartPixel = game.rightEdge / 4 * (slice - 1);
                    auditionWidth = game.rightEdge / 4;
                }

                // The buffer is 16-bit stereo, so bytes / 2 bytes per sample / 2 channels gives
                // frames; 176400 bytes is 44100 frames, one second at the 44100 Hz rate used
                // below.
                auditionLength = tempLoop.Length / 2 / 2;

                auditionSoundEffect = new SoundEffect(tempLoop, 44100, AudioChannels.Stereo);
                auditionSoundEffectInstance = auditionSoundEffect.CreateInstance();
                auditionSoundEffectInstance.IsLooped = game.UserSettings.LoopAudition;
                auditionSoundEffectInstance.Volume = game.Settings.AuditionVolume;
                auditionSoundEffectInstance.Play();
                // The start time lets Draw estimate the playhead from wall-clock time, because the
                // sound instance does not report its position.
                timeAuditionStarted = DateTime.Now;
                auditioningLoop = loop;
                auditioningSlice = slice;
            }
        }

        int modSelectedLoop = -1;
        /// <summary>
        /// Fraction of the remaining distance the float scroll positions close on each Update: from
        /// 0 toward 1 they go 0.2, 0.36, 0.488 and so on.
        /// </summary>
        float scrollFactor = 0.2f;
        DateTime timeAuditionStarted = DateTime.MinValue;
        /// <summary>
        /// Quarter (0 to 3) of the selected row under the pointer in the latest Draw, or null; Draw
        /// clears it each frame, and a left click here turns it into a slice selection.
        /// </summary>
        int? mousedSlice = null;
        /// <summary>
        /// Returns true after B/Escape or a confirm, in both cases once the audition has stopped;
        /// otherwise it returns false.
        /// </summary>
        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            mouseMode = inputState.MouseActive;
            // Outside mouse mode the point is set off-screen, so no hit rectangle contains it.
            mousePoint = mouseMode ? inputState.CurrentState.MouseStatePosition : new Vector2(-1, -1);
            if (mouseMode)
            {
                inLoopingRect = loopingRect.Contains(mousePoint);
                inPackInfoRect = packInfoRect.Contains(mousePoint);
                inPackLeftRect = packLeftRect.Contains(mousePoint);
                inPackRightRect = packRightRect.Contains(mousePoint);
                inArtistInfoRect = artistInfoRect.Contains(mousePoint);
                inAuditionOnSelectRect = auditionOnSelectRect.Contains(mousePoint);
                inAuditionRect = auditionRect.Contains(mousePoint);
            }
            if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
            {
                if (mousedSlice != null)
                {
                    // Clicking the first quarter while it is already selected switches to the
                    // whole loop; any other hovered quarter k selects slice k + 1.
                    if (selectedSlice == 1 && mousedSlice == 0)
                    {
                        selectedSlice = 0;
                    }
                    else
                    {
                        selectedSlice = mousedSlice.Value + 1;
                    }
                }
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Escape }))
            {
                StopAudition();
                return true;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.RightStick, Key = Keys.L }) ||
(inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && inLoopingRect))
            {
                // Turning looping off stops a running audition. Turning it on with auto audition
                // enabled restarts the current selection when nothing is playing.
                game.UserSettings.LoopAudition = !game.UserSettings.LoopAudition;

                if (auditionSoundEffectInstance != null)
                {
                    if (auditionSoundEffectInstance.State == SoundState.Playing && !game.UserSettings.LoopAudition)
                    {
                        auditionSoundEffectInstance.Stop();
                    }

                    if (auditionSoundEffectInstance.State != SoundState.Playing && game.UserSettings.LoopAudition && game.UserSettings.AuditionOnSelect)
                    {
                        Audition(selectedLoopModel, selectedSlice, game);
                    }
                }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.LeftStick, Key = Keys.K }) ||
                (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && inAuditionOnSelectRect))
            {
                game.UserSettings.AuditionOnSelect = !game.UserSettings.AuditionOnSelect;

                if (auditionSoundEffectInstance != null)
                {
                    if (auditionSoundEffectInstance.State == SoundState.Playing && !game.UserSettings.AuditionOnSelect)
                    {
                        auditionSoundEffectInstance.Stop();
                    }
                }
            }

            // With auto audition off, F/Start plays the selection while held: the press starts it
            // and the release below stops it.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.Start, Key = Keys.F }) && !game.UserSettings.AuditionOnSelect)
            {
                Audition(selectedLoopModel, selectedSlice, game);
            }

            if (inputState.IsComboButtonJustReleased(new ComboInput { GamePadButton = Buttons.Start, Key = Keys.F }) && !game.UserSettings.AuditionOnSelect)
            {
                if (auditionSoundEffectInstance != null && auditionSoundEffectInstance.State == SoundState.Playing)
                {
                    auditionSoundEffectInstance.Stop();
                }
            }

            // Wheel movement above panelHeight, over the pack strip, moves the pack selection;
            // below it, the wheel moves the loop selection.
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.LeftShoulder, Key = Keys.Q }) || (mouseMode && mousePoint.Y < panelHeight && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown)) || (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && inPackLeftRect))
            {
                selectedPack--;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.RightShoulder, Key = Keys.E }) || (mouseMode && mousePoint.Y < panelHeight && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp)) || (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && inPackRightRect))
            {
                selectedPack++;
            }

            if (inputState.CursorDown || inputState.ScrollDown || (mouseMode && mousePoint.Y > panelHeight && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollDown)))
            {
                selectedLoop++;
            }

            if (inputState.CursorUp || inputState.ScrollUp || (mouseMode && mousePoint.Y > panelHeight && inputState.IsMouseButtonJustPressed(MouseButtons.ScrollUp)))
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
            // The slice wraps both ways: stepping left from 0 gives 4, and stepping right from 4
            // gives 0.
            if (selectedSlice < 0)
            {
                selectedSlice = 4;
            }
            if (selectedSlice > 4)
            {
                selectedSlice = 0;
            }
            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, Key = Keys.Enter, MouseButton = MouseButtons.RightMouse }))
            {
                StopAudition();
                // With no resolved loop, for example before the first Update, confirm still
                // returns true but calls nothing.
                if (selectedLoopModel != null)
                {
                    // The pack id comes from selectedActualPack, which Update sets together with
                    // selectedLoopModel.
                    insertAction?.Invoke(new InsertModel { Slice = selectedSlice, Loop = selectedLoopModel.Id, BetterLoop = selectedLoopModel.BetterId, LoopModel = selectedLoopModel, Pack = selectedActualPack.PackId });
                }
                return true;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.B, Key = Keys.Escape, MouseButton = MouseButtons.NavigateBack }))
            {
                StopAudition();
                return true;
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.X, Key = Keys.I }) || (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && inPackInfoRect))
            {
                if (selectedProduct != null)
                {
                    MenuActions.ShowProduct(selectedProduct, false, game);
                }
            }

            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Buttons.Y, Key = Keys.P }) || (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse) && inArtistInfoRect))
            {
                if (selectedProduct != null)
                {
                    MenuActions.ShowUser(selectedProduct.CreatedByUser, game);
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the channel lazily, eases the scroll floats toward their counters, attaches the
        /// product once loaded, maps the counters to the current pack and loop, and starts an
        /// automatic audition when the selection changed. It always returns false.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if(actualChannel == null)
            {
                actualChannel = game.NGPackStorage.ChannelTypes.First(x => x.Name.ToLower() == channelType.ToLower());
            }
            // Easing stops within 0.01 of the target, so the floats settle rather than approach
            // forever.
            if (Math.Abs(selectedPackFloat - selectedPack) > 0.01f)
            {
                selectedPackFloat = MathHelper.Lerp(selectedPackFloat, selectedPack, scrollFactor);
            }
            if (Math.Abs(selectedLoopFloat - selectedLoop) > 0.01f)
            {
                selectedLoopFloat = MathHelper.Lerp(selectedLoopFloat, selectedLoop, scrollFactor);
            }

            if (allProducts != null)
            {
                if (selectedProduct == null)
                {
                    selectedProduct = allProducts.FirstOrDefault(x => x.Id == actualChannel.ProductId);
                }
            }
            selectedModPack = MathHelpers.Modulo(selectedPack, actualChannel.Packs.Count);
            // This guard keeps the indexing into Packs within range.
            if (selectedModPack < actualChannel.Packs.Count)
            {
                selectedActualPack = actualChannel.Packs[selectedModPack];
                // The loop counter is wrapped by the current pack's loop count, so switching packs
                // keeps the raw counter but can land on a different loop index.
                modSelectedLoop = MathHelpers.Modulo(selectedLoop, actualChannel.Packs[selectedModPack].Loops.Count);
                selectedLoopModel = selectedActualPack.Loops[modSelectedLoop];
                

                // A change of loop or slice triggers at most one audition, because Audition
                // records the new loop and slice.
                if (selectedSlice != auditioningSlice || auditioningLoop != selectedLoopModel)
                {
                    if (game.UserSettings.AuditionOnSelect && actualChannel.ProductId != Solids.VizGuid)
                    {
                        Audition(selectedLoopModel, selectedSlice, game);

                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Returns false without drawing until Update has chosen a pack. It always returns false.
        /// </summary>
        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            if (selectedActualPack is null)
                return false;

            // Cleared before layout so a click only selects a quarter hovered in this frame's
            // drawing.
            mousedSlice = null;
            Solids.SpriteBatchManager.StartBatch(BlendState.AlphaBlend);
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black);

            var centerTop = new Vector2(game.rightEdge / 2f - panelWidth / 2f, 0);

            // Number of pack tiles to draw either side of the centre: with rightEdge 1280, 1280 /
            // 444 gives 2, plus 2 makes 4, so tiles selectedPack - 2 to selectedPack + 2 are
            // drawn.
            int centerLoopCountTop = (int)(game.rightEdge / panelWidth) + 2;
            // Loop rows that fit below the pack strip: with bottomEdge 720, (720 - 222) / 192
            // gives 2, so rows selectedLoop - 1 to selectedLoop + 1 are drawn.
            int centerLoopCountLeft = (int)((game.bottomEdge - panelHeight) / itemHeight);

            // The selected row rests at bottomEdge / 2 - 32, i.e. y 328 for a 720 high screen.
            var loopPosition = new Vector2(40, game.bottomEdge / 2f - 32);

            /// this ensures it draws outwith the edges for smooth scrolling

            int startLoop = selectedLoop - centerLoopCountLeft / 2;
            for (int i = startLoop; i <= selectedLoop + centerLoopCountLeft / 2; i++)
            {

                var mIndex = MathHelpers.Modulo(i, selectedActualPack.Loops.Count);

                float selectedLoopFloatAdjust = (selectedLoopFloat - i);
                // Each row is offset by its distance from the float position times itemHeight;
                // once settled, row i sits (i - selectedLoop) * 192 pixels below the rest
                // position.
                var pos = loopPosition - new Vector2(0, (selectedLoopFloatAdjust) * itemHeight);
                var actualLoop = selectedActualPack.Loops[mIndex];
                var panelRect = new Rectangle(0, (int)pos.Y, game.rightEdge, itemHeight);

                // This compares wrapped indices, so with few loops every repeated copy of the
                // selected loop gets the tinted band, while the i == selectedLoop checks below
                // single out the one centre copy.
                if (mIndex == modSelectedLoop)
                {
                    Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, panelRect, actualChannel.Color * 0.4f);
                }
                // Rows fully above or below the screen skip the quarter drawing, but their text
                // pass below still runs.
                if (pos.Y + itemHeight > 0 && pos.Y < game.bottomEdge)
                {
                    // Each row is split into four equal quarters; quarter k corresponds to slice k
                    // + 1.
                    for (int k = 0; k < 4; k++)
                    {
                        var innerRect = new Rectangle((int)(game.rightEdge / 4f * k), (int)pos.Y, (int)(game.rightEdge / 4), itemHeight);
                        var colr = actualChannel.Color;
                        if (i == selectedLoop)
                        {
                            // Hovering takes priority over dimming, and records the quarter for
                            // the next click.
                            if (mouseMode && innerRect.Contains(mousePoint))
                            {
                                mousedSlice = k;
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, innerRect, Color.Purple * 0.25f);
                            }
                            else if (selectedSlice - 1 != k && selectedSlice != 0)
                            {
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, innerRect, Color.Black * 0.65f);
                            }

                            /// Slice seleciton bar
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(innerRect.Right - 1, innerRect.Y, 2, innerRect.Height), colr * 0.5f);

                        }


                        Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(innerRect.X, innerRect.Y + innerRect.Height / 2, innerRect.Width, 1), colr);
                        // Audio channels draw a waveform for each quarter; channels with ProductId
                        // Solids.VizGuid draw the background texture keyed by the loop id and, on
                        // the selected row, a per-quarter type image.
                        if (actualChannel.ProductId != Solids.VizGuid)
                        {
                            VectorHelpers.DrawWaveForm(actualLoop, innerRect, k, colr, ref insertScreenBasicEffect);
                        }
                        else
                        {
                            Solids.SpriteBatchManager.SpriteBatch.Draw(Solids.VizBgs[actualLoop.Id], innerRect, Color.White);
                            if (i == selectedLoop)
                            {
                                Solids.SpriteBatchManager.SpriteBatch.Draw(assets.VizTypes[k], innerRect, Color.White);
                            }
                        }
                        // Other rows are almost blacked out; on the selected row only the
                        // unselected quarters get darker, layered on the earlier 0.65 dimming.
                        if (i != selectedLoop)
                        {
                            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, innerRect, Color.Black * 0.95f);
                        }
                        else
                        {
                            if (selectedSlice - 1 != k && selectedSlice != 0)
                            {
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, innerRect, Color.Black * 0.75f);
                            }
                        }

                        if (i == selectedLoop)
                        {
                            if (auditionSoundEffectInstance != null && auditionSoundEffectInstance.State == SoundState.Playing)
                            {
                                TimeSpan timeIn = DateTime.Now - timeAuditionStarted;
                                int samplesIn = (int)(timeIn.TotalSeconds * 44100);
                                // Elapsed samples are wrapped by the audition length so the
                                // playhead restarts with looped playback: 1.5 s into a 1 s
                                // audition gives 66150 % 44100 = 22050, progress 0.5.
                                float progress = (float)(samplesIn % auditionLength) / (float)auditionLength;
                                // The shaded part covers the not-yet-played remainder, from start
                                // + width * progress to the span's end, with a red line at the
                                // playhead.
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(auditionStartPixel + (int)(auditionWidth - auditionWidth * (1f - progress)), (int)pos.Y, (int)(auditionWidth * (1f - progress)), itemHeight), Color.Black * 0.25f);
                                Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(auditionStartPixel + (int)(auditionWidth - auditionWidth * (1f - progress)), (int)pos.Y, 1, itemHeight), Color.Red);
                            }
                        }
                        // A white box outlines the selected quarter, or the whole row when slice 0
                        // is selected.
                        if (i == selectedLoop && selectedSlice - 1 == k && selectedSlice != 0)
                        {
                            ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(innerRect.X, innerRect.Y, innerRect.Width, innerRect.Height - 1), Color.White);
                        }
                        if (i == selectedLoop && selectedSlice == 0)
                        {
                            ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, new Rectangle(0, innerRect.Y, game.rightEdge, innerRect.Height - 1), Color.White);
                        }
                    }
                }
                float nameAlpha = mIndex == modSelectedLoop ? 1f : 0.35f;

                if (i == selectedLoop)
                {

                    var playerName = "HereAreSomeDetailsAboutThisloop";

                    // Native BPM divided by the song BPM, shown as a percentage: a 120 BPM loop in
                    // a 100 BPM song gives 1.2, about 120%.
                    var pitchChange = (float)actualLoop.NativeBPM / (float)game.MasterSong.BPM;
                    var percentage = pitchChange * 100;
                    playerName = $"{actualLoop.NativeBPM} native BPM, {pitchChange:P} pitch difference";

                    var namSize = assets.uberlargeText.MeasureString(actualLoop.Name);
                    var infoSize = assets.sbfont.MeasureString(playerName);
                    ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.uberlargeText, actualLoop.Name, pos - new Vector2(0, 70), Color.White * nameAlpha, Color.Black * nameAlpha);
                    if (actualChannel.ProductId != Solids.VizGuid)
                    {
                        ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, assets.sbfont, playerName, pos - new Vector2(10, 70) + new Vector2(0, namSize.Y), Color.White * nameAlpha, Color.Black * nameAlpha);
                    }

                    if (actualChannel.ProductId != Solids.VizGuid)
                    {
                        artistInfoRect = DrawingHelper.DrawButtonAndText(mouseMode, game, "Loop creator: " + actualLoop.Author, true, XboxButtons.ButtonTypes.YButton, "P", new Vector2(game.rightEdge - 10, pos.Y - 50), 48, assets.esfont, inArtistInfoRect, Color.Green * 0.5f, tint: Color.White);
                    }

                    if (actualChannel.ProductId != Solids.VizGuid)
                    {

                        if (!game.UserSettings.AuditionOnSelect)
                        {

                            // Places the Audition button at the left edge of the selected quarter:
                            // with rightEdge 1280 and slice 2 that is 320; slice 0 uses 0.
                            var thing = game.rightEdge / 4 * (selectedSlice - 1);

                            if (selectedSlice == 0) thing = 0;

                            auditionRect = DrawingHelper.DrawButtonAndText(mouseMode, game, "Audition", false, XboxButtons.ButtonTypes.Start, "F", new Vector2(thing + 20, pos.Y + itemHeight - 50), 48, assets.esfont, inAuditionRect, Color.Green * 0.5f, tint: Color.White);
                        }

                    }
                }


            }


            /// Drawing top item here
            Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, panelHeight), Color.Black);

            // The pack strip, its gradients and the Q/E hints appear only when there is more than
            // one pack to switch between.
            if (actualChannel.Packs.Count > 1)
            {
                for (int j = selectedPack - centerLoopCountTop / 2; j <= selectedPack + centerLoopCountTop / 2; j++)
                {
                    var mIndex = MathHelpers.Modulo(j, actualChannel.Packs.Count);
                    var actualPack = actualChannel.Packs[mIndex];
                    float adjust = (selectedPackFloat - j);
                    // Tiles are laid out around centerTop, the x that centres one tile (640 - 222
                    // = 418 on a 1280 wide screen), shifted by each tile's distance from the float
                    // pack position times panelWidth.
                    Vector2 tpos = centerTop - new Vector2(adjust * panelWidth, 0);
                    Rectangle rect = new Rectangle((int)tpos.X, (int)tpos.Y, panelWidth, panelHeight);
                    Color colr = mIndex == selectedModPack ? Color.White : Color.White * 0.4f;
                    if (actualPack.PackImage != null)
                    {
                        Solids.SpriteBatchManager.SpriteBatch.Draw(actualPack.PackImage, rect, colr);
                    }
                    TextureStorage.Unit textureUnit = mIndex == selectedModPack ? assets.IMSelected : assets.IMUnselected;
                    ExtendSpriteBatch.Draw(Solids.SpriteBatchManager.SpriteBatch, textureUnit, rect, actualChannel.Color * 0.5f);
                    float alpha = mIndex == selectedModPack ? 1 : 0.5f;

                    // Underscores in the pack name become line breaks; the text is drawn only for
                    // packs without an image.
                    var smp = actualPack.NameWithControlChars.Replace("_", "\r\n");
                    var size = packNameFont.MeasureString(smp);

                    var tp2 = new Vector2(panelWidth / 2 - size.X / 2, panelHeight / 3);

                    if (actualPack.PackImage == null)
                    {
                        ExtendSpriteBatch.DrawString(Solids.SpriteBatchManager.SpriteBatch, packNameFont, smp, tp2 + tpos, Color.White * alpha, Color.Black * alpha);
                    }
                    if (actualChannel.ProductId != Solids.VizGuid)
                    {
                        // The details button goes only on the tile at the raw counter, so repeated
                        // copies of the same pack in a short list do not get their own buttons.
                        if (j == selectedPack)
                        {
                            /// Draw info buttons
                            packInfoRect = DrawingHelper.DrawButtonAndText(mouseMode, game, "details", true, XboxButtons.ButtonTypes.XButton, "I", tpos + new Vector2(panelWidth-10, panelHeight-55), 48, assets.esfont, inPackInfoRect, Color.White * 0.5f, tint: Color.White);
                        }
                    }
                    TextureStorage.Unit textureBorder = mIndex == selectedModPack ? assets.IMSelectedBorder : assets.IMUnselectedBorder;
                    ExtendSpriteBatch.Draw(Solids.SpriteBatchManager.SpriteBatch, textureBorder, rect, Color.White);
                }

                // Black side gradients 256 pixels wide, the right one mirrored, fade the tiles
                // toward both screen edges.
                Solids.SpriteBatchManager.SpriteBatch.Draw(assets.SideGradient.GetTexture(), new Rectangle(0, 0, 256, panelHeight), null, Color.Black, 0, Vector2.Zero, SpriteEffects.None, 0);
                Solids.SpriteBatchManager.SpriteBatch.Draw(assets.SideGradient.GetTexture(), new Rectangle(game.rightEdge - 256, 0, 256, panelHeight), null, Color.Black, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);


                DrawingHelper.DrawInputButton(game.Assets, !mouseMode, centerTop + new Vector2(-68, 8), 64, XboxButtons.ButtonTypes.LeftShoulder, "Q");
                DrawingHelper.DrawInputButton(game.Assets, !mouseMode, centerTop + new Vector2(panelWidth + 12, 8), 64, XboxButtons.ButtonTypes.RightShoulder, "E");

            }



            var lsize = assets.esfont.MeasureString("looping");
            /// Draw audition buttons bottom right
            if (actualChannel.ProductId != Solids.VizGuid)
            {
                // The button tints show each setting's state: full white when on, half-transparent
                // white when off.
                loopingRect = DrawingHelper.DrawButtonAndText(mouseMode, game, "looping", true, XboxButtons.ButtonTypes.RightStick, "L", new Vector2(game.rightEdge - 10, game.bottomEdge - 80), 48, assets.esfont, inLoopingRect, Color.Green * 0.5f, tint: game.UserSettings.LoopAudition ? Color.White : Color.White * 0.5f);
                auditionOnSelectRect = DrawingHelper.DrawButtonAndText(mouseMode, game, "auto audition", true, XboxButtons.ButtonTypes.LeftStick, "K", new Vector2(game.rightEdge - 310, game.bottomEdge - 80), 48, assets.esfont, inAuditionOnSelectRect, Color.Green * 0.5f, tint: game.UserSettings.AuditionOnSelect ? Color.White : Color.White * 0.5f);
            }
            DrawStatusBar(game);
            Solids.SpriteBatchManager.EndBatch();
            return false;
        }
    }
}
