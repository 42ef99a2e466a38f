/*
 * Shows a popup mixer for one channel, with five rows of paired buttons above a volume bar, and
 * dims the rest of the screen around it. The selected cell lives on the `SequencerScreen`
 * (`MixerRow` and `MixerCol`), so keyboard, pad and mouse hover all move the same selection. Each
 * button's action calls back into the `SequencerScreen` or toggles channel flags. `UpdateInput`
 * rebuilds the buttons every pass so their labels, colors and enabled states follow the channel.
 * `Draw` computes and stores the grid layout that `UpdateInput` reuses for mouse hit tests, so
 * those tests use the previous frame's layout. The panel closes when `UpdateInput` or `Draw`
 * returns true.
 */
using selbevex.Solids;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using static selbevex.SongData;

namespace selbevex.Screens
{
    public class MixerScreen : IInputableScreen
    {
        readonly Assets assets;
        public bool IsActive { get; set; }

        /// <summary>
        /// Set by the move up and move down actions; `Draw` returns it, so the screen manager
        /// removes the panel.
        /// </summary>
        bool killMe = false;

        /// <summary>
        /// Top-left corner of the panel; the constructor may move it up to keep it on screen.
        /// </summary>
        Vector2 position;

        SequencerScreen sequencerScreen;
        List<ButtonPair> mixerButtons;
        Channel channel;
        Vector2 mousePos;

        bool isInAMenu;

        /// <summary>
        /// Latched by M or the right mouse button; once set, letting go of the hold combo no longer
        /// closes the panel.
        /// </summary>
        bool mLock = false;

        float opacity = 0f;
        float topOppac = 0f;
        float bottomOppac = 0f;


        /// <summary>
        /// Layout written by `Draw` and read back by the mouse hit test in `UpdateInput`; all are 0
        /// until the first `Draw`.
        /// </summary>
        float scale;
        int ct;
        int bheight;
        int bwidth;
        int padding;

        float itemHeight = 0f;
        float itemWidth = 0f;

        /// <summary>
        /// The button rows share these 250 px of height, and the volume bar takes another 30 px
        /// below them; the width is recomputed on every `Draw`.
        /// </summary>
        int mixerHeight = 250;
        int mixerWidth = 350;


        /// <summary>
        /// True while the left button drags the volume bar; it stops button hover and clicks and
        /// stops an outside press from closing the panel.
        /// </summary>
        bool editVolumeWithMouseMode = false;

        public MixerScreen(Assets assets, SequencerScreen sequencerScreen, Channel channel, Vector2 position, StateAwareInputState inputState)
        {
            this.channel = channel;
            this.sequencerScreen = sequencerScreen;
            this.assets = assets;
            this.position = position;
            // Keeps the button area at least 40 px above the bottom edge. For example, with
            // bottomEdge 720 and Y = 500: 500+250 = 750 > 680, so Y becomes 430.
            if (this.position.Y+mixerHeight > SelbevexCoreGame.GameShortCut.bottomEdge-40)
            {
                this.position = new Vector2(this.position.X, SelbevexCoreGame.GameShortCut.bottomEdge - 40 - mixerHeight);
            }

            GenerateButtons(inputState);
        }

        /// <summary>
        /// Builds five rows; Left is column 0 and Right is column 1. The closures capture
        /// `channel`, `inputState` and the game.
        /// </summary>
        void GenerateButtons(StateAwareInputState inputState)
        {
            MixerButton moreButton = new MixerButton()
            {
                Text = "More...",
                HighlightColor = Color.Red * 0.5f,
                TextColor = Color.White,
                ClickAction = () =>
                {
                    sequencerScreen.OpenAdvancedChannelOptions(SelbevexCoreGame.GameShortCut, channel, inputState, true);
                }
            };

            // When `SideChainSource` holds a non-empty Guid, the label shows this channel's
            // 1-based position and name. The button is enabled only without pro automation.
            MixerButton sideChainSourceButton = new MixerButton()
            {
                Text = channel.SideChainSource != null && channel.SideChainSource != Guid.Empty ? "SCS:" + (channel.Position + 1).ToString() + ":" + channel.Name : "Side Chain Source",
                HighlightColor = Color.Gray,
                TextColor = Color.White,
                ClickAction = () =>
                {
                    sequencerScreen.OpenSideChainSourceMenu(SelbevexCoreGame.GameShortCut, channel, inputState);
                },
                Enabled = !SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation
            };


            mixerButtons = new List<ButtonPair>();

            var game = SelbevexCoreGame.GameShortCut;
            
            // The text colors show the current solo and mute state; since the buttons are rebuilt
            // on each input pass, a toggle shows in the next frame.
            mixerButtons.Add(new ButtonPair()
            {
                Left = new MixerButton()
                {
                    Text = "Solo",
                    TextColor = channel.IsSolo ? Color.Yellow : Color.White,
                    HighlightColor = Color.Yellow * 0.7f,
                    ClickAction = () => channel.IsSolo = !channel.IsSolo
                },
                Right = new MixerButton()
                {
                    Text = "Mute",
                    TextColor = channel.IsMuted ? Color.Red : Color.White,
                    HighlightColor = Color.Red * 0.7f,
                    ClickAction = () => channel.IsMuted = !channel.IsMuted
                }
            });
            
            // Lane and effector buttons are enabled only under pro automation, while the filter
            // and side chain buttons are enabled only without it, so the two groups never work
            // together.
            mixerButtons.Add(new ButtonPair()
            {
                
                Right = new MixerButton()
                {
                    Text = "Select Active Lane",
                    TextColor = Color.White,
                    HighlightColor = Color.Yellow * 0.5f,
                    ClickAction = () => sequencerScreen.OpenSetActiveLaneMenu(game, channel, inputState),
                    Enabled = SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation,
                },
                Left = new MixerButton()
                {
                    Text = "Manage Effectors",
                    TextColor = Color.White,
                    HighlightColor = Color.Yellow * 0.5f,
                    ClickAction = () => sequencerScreen.ManageEffectors(game, channel),
                    Enabled = SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation,
                },
                
            });
            
            
            

            // The labels show the current filter values; the bool passed on tells the menu whether
            // to edit the red (true) or the blue (false) filter.
            mixerButtons.Add(new ButtonPair()
            {
                Left = new MixerButton()
                {
                    Text = "" + channel.RedFilter,
                    TextColor = Color.White,
                    HighlightColor = Color.Red * 0.5f,
                    ClickAction = () => sequencerScreen.OpenSetFilterMenu(game, channel, true, inputState),
                    Enabled = !SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation,
                },
                Right = new MixerButton()
                {
                    Text = "" + channel.BlueFilter,
                    TextColor = Color.White,
                    HighlightColor = Color.Blue * 0.5f,
                    ClickAction = () => sequencerScreen.OpenSetFilterMenu(game, channel, false, inputState),
                    Enabled = !SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation,
                },
            });


            mixerButtons.Add(new ButtonPair()
            {
                Left = moreButton,
                Right = sideChainSourceButton,
            });

            // Moving a channel sets `killMe`, so the panel closes after the move. The gray colors
            // change only the look, because `Enabled` keeps its default of true.
            mixerButtons.Add(new ButtonPair()
            {
                Left = new MixerButton()
                {
                    Text = "Move Up",
                    TextColor = (channel.Position >= 0 ? Color.White : Color.Gray),
                    HighlightColor = (channel.Position >= 0 ? Color.DarkGray * 0.8f : Color.Black * 0.6f),
                    ClickAction = () =>
                    {
                        sequencerScreen.MoveChannelUp(game);
                        killMe = true;
                    }
                },
                Right = new MixerButton()
                {
                    Text = "Move Down",
                    TextColor = (channel.Position < game.MasterSong.Channels.Count ? Color.White : Color.Gray),
                    HighlightColor = (channel.Position < game.MasterSong.Channels.Count ? Color.DarkGray * 0.8f : Color.Black * 0.6f),
                    ClickAction = () =>
                    {
                        sequencerScreen.MoveChannelDown(game);
                        killMe = true;
                    }
                },
            });
        }


        /// <summary>
        /// Raises `opacity` by 0.064 per update until it reaches 1 (16 steps from 0, ending at
        /// 1.024); returns false, so closing is left to `Draw` and `UpdateInput`.
        /// </summary>
        public bool Update(GameTime gameTime, SelbevexCoreGame game)
        {
            if (opacity < 1f)
                opacity += 0.064f;
            return false;
        }

        public bool Draw(GameTime gameTime, SelbevexCoreGame game)
        {
            SpriteFont sf = assets.esfont;

            // The panel reaches 100 px past the horizontal center. For example, with rightEdge
            // 1280 and X = 300: 640-300+100 = 440.
            mixerWidth = (int)(SelbevexCoreGame.GameShortCut.rightEdge/2f-position.X)+100;

            // With non-premultiplied blending, `Color * alpha` gives plain translucency, and
            // `PointWrap` tiles the repeating texture when the source rectangle is larger than the
            // texture.
            SpriteBatchManager.StartBatch(BlendState.NonPremultiplied, SamplerState.PointWrap);

            // Dims, at 75%, everything right of the panel's left edge at full height, plus the
            // rectangle above and to the left of the panel's corner.
            SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                    new Rectangle((int)position.X, 0,
                                  game.rightEdge - (int)position.X, game.bottomEdge),
                    null, Color.Black * 0.75f);
            SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                    new Rectangle(0, 0,
                                  (int)position.X, (int)position.Y),
                    null, Color.Black * 0.75f);

            
            // A solid black backing covers the buttons and the 30 px volume strip. The texture's
            // source rectangle equals the screen rectangle, so its tiling lines up with screen
            // coordinates.
            SpriteBatchManager.SpriteBatch.Draw(game.pixel,
                    new Rectangle((int)position.X, (int)position.Y, mixerWidth,
                                    mixerHeight+30),
                    null, Color.Black);
            Texture2D t = game.Assets.RepeatingTexture.GetTexture();
            if (t != null)
            {
                SpriteBatchManager.SpriteBatch.Draw(t,
                        new Rectangle((int)position.X, (int)position.Y, mixerWidth,
                                        mixerHeight + 30),
                        new Rectangle((int)position.X, (int)position.Y, mixerWidth,
                                        mixerHeight + 30),
                        Color.White * 0.5f);
            }

            // Example: a Mixer value of 0.5 gives "50.00%".
            string valpc = (channel.Mixer * 100).ToString("0.00") + "%";

            scale = 1f;

            ct = 0;
            // With five rows, bheight = 250/5 = 50; `bwidth` splits the panel into two columns.
            bheight = mixerHeight / mixerButtons.Count; ;
            bwidth = mixerWidth / 2;
            padding = 4;

            // The bar spans mixerWidth-padding and the green fill is scaled by `Mixer`. For
            // example, with width 440 and Mixer 0.5, the fill is (int)(436*0.5) = 218 px wide and
            // 26 px tall, with the label drawn on top.
            Rectangle inside = new Rectangle((int)position.X + padding, (int)position.Y + mixerHeight, (int)((mixerWidth - padding) * channel.Mixer), 30 - padding);
            Rectangle total = new Rectangle((int)position.X + padding, (int)position.Y + mixerHeight, (int)(mixerWidth - padding), 30 - padding);
            SpriteBatchManager.SpriteBatch.Draw(game.pixel, total, Color.Green * 0.2f);
            SpriteBatchManager.SpriteBatch.Draw(game.pixel, inside, Color.Green * 0.7f);
            SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, "Right stick: Volume = " + valpc, new Vector2(position.X + padding, position.Y + mixerHeight), Color.White);

            foreach (ButtonPair buttonPair in mixerButtons)
            {
                for (int i = 0; i <= 1; i++)
                {
                    // Each cell is inset 4 px on every side. For example, row 2 of a 50 px grid
                    // starts at Y+104 and is 42 px tall.
                    Rectangle rect = new Rectangle((int)position.X + bwidth * i + padding, (int)position.Y + ct * bheight + padding, bwidth - padding * 2, bheight - padding * 2);


                    MixerButton mixerButton = buttonPair.Left;

                    if (i == 1)
                    {
                        mixerButton = buttonPair.Right;
                    }

                    Vector2 t3textsize = sf.MeasureString(mixerButton.Text) * scale;
                    Vector2 topItemLoc = new Vector2(rect.X + rect.Width / 2 - t3textsize.X / 2, rect.Y + rect.Height / 2 - t3textsize.Y / 2);

                    // The selected cell gets its full highlight color and two nested 1 px boxes,
                    // which make a 2 px dark green border. Other cells get the texture and half
                    // highlight only when the texture exists.
                    if (sequencerScreen.MixerRow == ct && sequencerScreen.MixerCol == i)
                    {
                        SpriteBatchManager.SpriteBatch.Draw(game.pixel, rect, mixerButton.HighlightColor);
                        ExtendSpriteBatch.DrawBox(SpriteBatchManager.SpriteBatch, rect, Color.DarkGreen);
                        Rectangle rect2 = new Rectangle(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
                        ExtendSpriteBatch.DrawBox(SpriteBatchManager.SpriteBatch, rect2, Color.DarkGreen);
                    }
                    else
                    {
                        if (t != null)
                        {
                            SpriteBatchManager.SpriteBatch.Draw(t, rect, rect, Color.White);
                            SpriteBatchManager.SpriteBatch.Draw(game.pixel, rect, mixerButton.HighlightColor * 0.5f);
                        }
                    }


                    for (int x = -1; x < 2; x++)
                    {
                        for (int y = -1; y < 2; y++)
                        {
                            if (!(x == 0 && y == 0))
                            {
                                SpriteBatchManager.SpriteBatch.DrawString(sf, mixerButton.Text, topItemLoc, Color.White * 0.15f, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
                            }
                        }
                    }


                    // Button text in its state color.
                    SpriteBatchManager.SpriteBatch.DrawString(sf, mixerButton.Text, topItemLoc, mixerButton.TextColor, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
                    // The black overlay goes on after the text, so disabled buttons appear dimmed;
                    // `UpdateInput` also refuses to run them.
                    if (!mixerButton.Enabled)
                    {


                        SpriteBatchManager.SpriteBatch.Draw(
                            game.pixel,
                            rect, Color.Black * 0.75f);
                    }
                }

                ct++;
            }

            SpriteBatchManager.EndBatch();

            // True after a move action, which removes the panel.
            return killMe;
        }

        public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
        {
            // Replaces the whole button list, so labels, colors and enabled states reflect the
            // channel as it is now.
            GenerateButtons(inputState);
            if (inputState.IsKeyboardKeyDown(Microsoft.Xna.Framework.Input.Keys.M) || inputState.IsMouseButtonDown(MouseButtons.RightMouse))
            {
                mLock = true;
            }
            
            // Without the latch, the panel stays open only while RightShoulder or M is held, and
            // closes as soon as neither is.
            if (!inputState.IsComboButtonDown(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.RightShoulder, Key = Microsoft.Xna.Framework.Input.Keys.M }) && !mLock)
            {
                return true;
            }
            // Escape closes the panel even when the latch is set.
            if (inputState.IsKeyboardKeyJustPressed(Microsoft.Xna.Framework.Input.Keys.Escape))
            {
                return true;
            }

            // The column wraps between 0 and 1, and the row wraps over the row count; for example,
            // Down on row 4 of 5 goes to row 0.
            if (inputState.CursorLeft)
            {
                sequencerScreen.MixerCol--;
                if (sequencerScreen.MixerCol < 0) sequencerScreen.MixerCol = 1;
            }
            if (inputState.CursorRight)
            {
                sequencerScreen.MixerCol++;
                if (sequencerScreen.MixerCol > 1) sequencerScreen.MixerCol = 0;
            }
            if (inputState.CursorDown)
            {
                sequencerScreen.MixerRow++;
                if (sequencerScreen.MixerRow >= mixerButtons.Count) sequencerScreen.MixerRow = 0;
            }

            if(inputState.CursorUp)
            {
                sequencerScreen.MixerRow--;
                if (sequencerScreen.MixerRow < 0) sequencerScreen.MixerRow = mixerButtons.Count-1;
            }

            // A or Enter runs the selected cell's action if it is enabled.
            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.A, Key = Microsoft.Xna.Framework.Input.Keys.Enter }))
            {
                ButtonPair pair = mixerButtons[sequencerScreen.MixerRow];
                MixerButton btn = pair.Left;
                if (sequencerScreen.MixerCol == 1)
                {
                    btn = pair.Right;
                }

                if (btn.Enabled)
                {
                    btn.ClickAction?.Invoke();

                }
            }
            // A 0.1 dead zone, then a cubic response that keeps the stick's sign. Full deflection
            // changes the volume by 0.025 per pass and half deflection by 0.003125; the result is
            // clamped to 0..1.
            if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
            {
                channel.Mixer += inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 0.025f;
                if (channel.Mixer > 1f) channel.Mixer = 1;
                if (channel.Mixer < 0f) channel.Mixer = 0;
            }
            // Stick click or E jumps the volume to the next multiple of 0.125 and wraps to 0 past
            // the top.
            if (inputState.IsComboButtonJustPressed(new ComboInput() { GamePadButton = Microsoft.Xna.Framework.Input.Buttons.RightStick, Key = Microsoft.Xna.Framework.Input.Keys.E }))
            {
                channel.Mixer = NextStep(channel.Mixer,0.125f);
            }


            // Hovering an enabled cell moves the shared selection to it, and a fresh left click
            // runs it. This uses the layout from the last `Draw` and is skipped while dragging the
            // volume.
            if (!editVolumeWithMouseMode)
            {
                int ct = 0;
                foreach (ButtonPair buttonPair in mixerButtons)
                {
                    for (int i = 0; i <= 1; i++)
                    {
                        Rectangle rect = new Rectangle((int)position.X + bwidth * i + padding, (int)position.Y + ct * bheight + padding, bwidth - padding * 2, bheight - padding * 2);


                        MixerButton mixerButton = buttonPair.Left;

                        if (i == 1)
                        {
                            mixerButton = buttonPair.Right;
                        }

                        if (mixerButton.Enabled)
                        {
                            if (rect.Contains(inputState.CurrentState.MouseStatePosition))
                            {
                                sequencerScreen.MixerRow = ct;
                                sequencerScreen.MixerCol = i;
                                if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                                {
                                    mixerButton.ClickAction?.Invoke();
                                }
                            }
                        }
                    }
                    ct++;
                }
            }

            // The hit area is the whole bar, not just the filled part; a fresh left press inside
            // it starts a drag.
            Rectangle inside = new Rectangle((int)position.X + padding, (int)position.Y + mixerHeight, (int)(mixerWidth - padding), 30 - padding);
            if (inside.Contains(inputState.CurrentState.MouseStatePosition))
            {
                if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
                {
                    editVolumeWithMouseMode = true;
                }
            }

            // Releasing the left button ends a drag. Holding it anywhere outside the panel
            // (buttons plus the 30 px strip) closes the panel unless a drag is in progress.
            if (!inputState.CurrentState.IsMouseButtonDown(MouseButtons.LeftMouse))
            {
                editVolumeWithMouseMode = false;
            }
            else
            {
                Rectangle dialog = new Rectangle((int)position.X, (int)position.Y, mixerWidth, mixerHeight + 30);
                if(!dialog.Contains(inputState.CurrentState.MouseStatePosition))
                {
                    if (!editVolumeWithMouseMode)
                    {
                        return true;
                    }
                }
            }


            
            // Maps the mouse X across the bar to 0..1. For example, with inside.X = 304, width 436
            // and mouse X 522: 218/436 = 0.5; the value is clamped at both ends.
            if (editVolumeWithMouseMode)
            {
                int div = (int)(inputState.CurrentState.MouseStatePosition.X - inside.X);
                float prog = (float)div / (float)inside.Width;
                if (prog > 1)
                    prog = 1;
                if (prog < 0)
                    prog = 0;
                channel.Mixer = prog;
            }

            // Keeps the panel open.
            return false;
        }

        /// <summary>
        /// Returns the smallest multiple of stepSize, up to 1, that is strictly above input, or 0
        /// when there is none. With a step of 0.125: 0.3 gives 0.375, 0.375 gives 0.5, and 1.0
        /// gives 0.
        /// </summary>
        public float NextStep(float input, float stepSize)
        {
            for(float i = stepSize; i <= 1; i+=stepSize)
            {
                if(input < i)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// One mixer cell. `ClickAction` may be null, because callers invoke it with `?.`, and
        /// `Enabled` defaults to true.
        /// </summary>
        public class MixerButton
        {
            public string Text { get; set; }
            public Color TextColor { get; set; }
            public Color HighlightColor { get; set; }

            public Action ClickAction { get; set; }

            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// One grid row; Left is column 0 and Right is column 1.
        /// </summary>
        public class ButtonPair
        {
            public MixerButton Left { get; set; }
            public MixerButton Right { get; set; }
        }


    }
}
