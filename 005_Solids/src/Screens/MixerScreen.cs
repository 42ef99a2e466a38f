/*
 * A per-channel mixer popup drawn over the sequencer: a two-column grid of button rows for solo,
 * mute, filters or effectors, side chain, a submenu and channel moves, with a volume bar under
 * them. The selected cell is kept in sequencerScreen.MixerRow and MixerCol, so the sequencer and
 * this screen share it. UpdateInput rebuilds the buttons every call and handles keyboard, gamepad
 * and mouse input, returning true in its exit cases. Draw lays out the same grid and returns
 * killMe. Draw stores layout fields that UpdateInput's mouse hit test reads, so it must run before
 * that hit test is meaningful.
 */
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace selbevex.Screens
{
	/// <summary>
	/// Input-driven screen whose IsActive flag is set from outside; the channel passed in is edited
	/// directly by the buttons and the volume controls.
	/// </summary>
	public class MixerScreen: IInputableScreen
	{
		public bool IsActive { get; set; }
		/// <summary>
		/// One grid cell; ClickAction runs only while Enabled is true, and a disabled cell is drawn
		/// under a dark overlay.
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
		/// One grid row; Draw and the mouse hit test skip a null side.
		/// </summary>
		public class ButtonPair
		{
			public MixerButton Left { get; set; }
			public MixerButton Right { get; set; }
		}
		float opacity = 0;
		readonly Assets assets;
		/// <summary>
		/// Height of the button area only; the volume strip is drawn in an extra 30 pixels below
		/// it.
		/// </summary>
		int mixerHeight = 250;
		/// <summary>
		/// Set by the Move Up and Move Down actions and returned from Draw.
		/// </summary>
		bool killMe;
		/// <summary>
		/// Once M or the right mouse button has been pressed, the screen no longer needs the combo
		/// held to stay open.
		/// </summary>
		bool mLock = false;
		float topOppac = 0;
		float bottomOppac = 0;
		float itemHeight = 0;
		float itemWidth = 0;
		int mixerWidth = 350;
		Vector2 position;
		/// <summary>
		/// True while the left mouse button drags the volume bar; it suspends hover selection of
		/// buttons.
		/// </summary>
		bool editVolumeWithMouseMode = false;
		SequencerScreen sequencerScreen;
		private List<ButtonPair> mixerButtons;
		private SongData.Channel channel;
		Vector2 mousePos;
		bool isInAMenu;
		public MixerScreen(Assets assets, SequencerScreen sequencerScreen, SongData.Channel channel, Vector2 position, StateAwareInputState inputState)
		{
			this.channel = channel;
			this.sequencerScreen = sequencerScreen;
			this.assets = assets;
			this.position = position;
			// Keeps the window plus a 40 pixel margin above bottomEdge; with bottomEdge 720 and Y
			// 500, 750 exceeds 680, so Y becomes 430.
			if (this.position.Y + mixerHeight > SelbevexCoreGame.GameShortCut.bottomEdge - 40)
			{
				this.position = new Vector2(this.position.X,SelbevexCoreGame.GameShortCut.bottomEdge-40 - mixerHeight);
			}
			GenerateButtons(inputState);
		}
		/// <summary>
		/// Builds four rows in order: Solo/Mute, then either Manage Effectors/TriggerFX (pro
		/// automation) or the red/blue filters, then More.../side chain, then Move Up/Down. Labels
		/// and colors are read from the channel now, which is why UpdateInput calls this again each
		/// frame.
		/// </summary>
		void GenerateButtons(StateAwareInputState inputState)
		{
			MixerButton submenu = new MixerButton()
			{
				Text = "More...",
				HighlightColor = Color.Red * 0.5f,
				TextColor = Color.White,
				ClickAction = () =>
				{
					sequencerScreen.OpenAdvancedChannelOptions(SelbevexCoreGame.GameShortCut, channel, inputState,true);
				}
			};
			MixerButton scs = null;
			if (channel != null)
			{
				scs = new MixerButton() {
					Text = (channel.SideChainSource != null && channel.SideChainSource != Guid.Empty ? "SCS:" + (channel.Position + 1) + ":" + channel.Name : "Side Chain Source"),
					HighlightColor = Color.Gray,
					TextColor = Color.White,
					ClickAction = () =>
					{
						sequencerScreen.OpenSideChainSourceMenu(SelbevexCoreGame.GameShortCut, channel, inputState);
					},
					Enabled = !SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation
				};
			}
			mixerButtons = new List<ButtonPair>();
			var game = SelbevexCoreGame.GameShortCut;
			mixerButtons.Add(new ButtonPair()
			{
				Left = new MixerButton()
				{
					Text = "Solo",
					TextColor = (channel.IsSolo ? Color.Yellow : Color.White),
					HighlightColor = Color.Yellow*0.7f,
					ClickAction = () => channel.IsSolo = !channel.IsSolo
				},
				Right = new MixerButton()
				{
					Text = "Mute",
					TextColor = (channel.IsMuted ? Color.Red : Color.White),
					HighlightColor = Color.Red*0.7f,
					ClickAction = () => channel.IsMuted =!channel.IsMuted
				}
			});
			// With pro automation the filter row is replaced, and the side-chain button above is
			// disabled.
			if (SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation)
			{
				string text = "Show TriggerFX";
				if (channel.ShowTriggerFx)
				{
					text = "Hide TriggerFX";
				}

				mixerButtons.Add(new ButtonPair()
				{
					Right = new MixerButton()
					{
						Text = text,
						TextColor = Color.White,
						HighlightColor = Color.Yellow * 0.5f,
						ClickAction = () => channel.ShowTriggerFx = !channel.ShowTriggerFx,
						Enabled = SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation,
					},
					Left = new MixerButton()
					{
						Text = "Manage Effectors",
						TextColor = Color.White,
						HighlightColor = Color.Yellow * 0.5f,
						ClickAction = () => sequencerScreen.ManageEffectors(game,channel,false),
						Enabled = SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation,

					}
				});
			}
			else
			{
				// Each filter button shows its filter value and opens the filter menu, passing
				// true for red and false for blue.
				mixerButtons.Add(new ButtonPair()
				{
					Left = new MixerButton()
					{
						Text = channel.RedFilter.ToString(),
						TextColor = Color.White,
						HighlightColor = Color.Red * 0.5f,
						ClickAction = () => sequencerScreen.OpenSetFilterMenu(game, channel, true, inputState),
						Enabled = !SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation
					},
					Right = new MixerButton()
					{
						Text = channel.BlueFilter.ToString(),
						TextColor = Color.White,
						HighlightColor = Color.Blue * 0.5f,
						ClickAction = () => sequencerScreen.OpenSetFilterMenu(game, channel, false, inputState),
						Enabled = !SelbevexCoreGame.GameShortCut.MasterSong.UsingProAutomation
					}
				});
			}
			
			mixerButtons.Add(new ButtonPair()
			{
				Left = submenu,
				Right = scs
			});
			// A move also sets killMe, so Draw reports true after the channel has been moved.
			mixerButtons.Add(new ButtonPair()
			{
				Left = new MixerButton()
				{
					Text = "Move Up",
					TextColor = (channel.Position >= 0 ? Color.White : Color.Gray),
					HighlightColor =(channel.Position >= 0 ? Color.DarkGray * 0.8f : Color.Black * 0.6f),
					Enabled = channel.Position >= 0,
					ClickAction = () => {sequencerScreen.MoveChannelUp(game);killMe = true;}
				},
				Right = new MixerButton()
				{
					Text = "Move Down",
					TextColor = (channel.Position < game.MasterSong.Channels.Count ? Color.White : Color.Gray),
					HighlightColor =(channel.Position < game.MasterSong.Channels.Count ?Color.DarkGray * 0.8f : Color.Black * 0.6f),
					Enabled = channel.Position < game.MasterSong.Channels.Count,
					ClickAction = () => {sequencerScreen.MoveChannelDown(game);killMe = true;}
				}
			});
		}

		/// <summary>
		/// Raises opacity by 0.064 per call until it reaches at least 1; it never reports true.
		/// </summary>
		public bool Update(GameTime gameTime, SelbevexCoreGame game)
		{
			if (opacity < 1)
			{
				opacity += 0.064f;
			}

			return false;
		}

		/// <summary>
		/// Layout values written by Draw and reused by UpdateInput's mouse hit test; they stay zero
		/// until the first Draw.
		/// </summary>
		int ct = 0;
		int bheight = 0;
		int bwidth = 0;
		int padding = 0;
		float scale = 0;
		public bool Draw(GameTime gameTime, SelbevexCoreGame game)
		{
			var spriteFont = assets.esfont;
			// The width follows the screen: rightEdge 1280 and X 300 give 640 - 300 + 100 = 440.
			mixerWidth = ((int)(SelbevexCoreGame.GameShortCut.rightEdge / 2f - position.X)) + 100;
			Solids.SpriteBatchManager.StartBatch(BlendState.NonPremultiplied, SamplerState.PointWrap);
			// These two rectangles dim everything right of the window's left edge and the area
			// above and to the left of it.
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle((int)position.X, 0, game.rightEdge - (int)(position.X), game.bottomEdge), null, Color.Black * 0.75f);
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, (int)position.X, (int)position.Y), null, Color.Black * 0.75f);
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle((int)position.X, (int)position.Y, mixerWidth, mixerHeight + 30), null, Color.Black);
			var tex = game.Assets.RepeatingTexture.GetTexture();
			if (tex != null)
				Solids.SpriteBatchManager.SpriteBatch.Draw(tex, new Rectangle((int)position.X, (int)position.Y, mixerWidth, mixerHeight + 30), new Rectangle((int)position.X,(int)position.Y,mixerWidth,mixerHeight+30), Color.White * 0.5f);
			// A Mixer of 0.5 is shown as "50.00%".
			var vol = (channel.Mixer * 100).ToString("0.00") + "%";
			 scale = 1;
			 ct = 0;
			 // Integer division: with four rows, 250 / 4 gives 62-pixel rows.
			 bheight = mixerHeight / mixerButtons.Count;
			 bwidth = mixerWidth / 2;
			 padding = 4;

			// The filled part scales with Mixer; a width of 440 and Mixer 0.5 give (440 - 4) * 0.5
			// = 218 pixels.
			Rectangle volFull = new Rectangle((int)position.X + padding, (int)position.Y + mixerHeight, (int)((mixerWidth - padding) * channel.Mixer), (30 - padding));
			Rectangle volEmpty = new Rectangle((int)position.X + padding, (int)position.Y + mixerHeight, (mixerWidth - padding), (30 - padding));
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, volEmpty, Color.Green * 0.2f);
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, volFull, Color.Green * 0.7f);
			Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, "Right stick: Volume = " + vol, new Vector2(position.X + padding, position.Y + mixerHeight), Color.White);

			foreach (var pairs in mixerButtons)
			{
				for (int i = 0; i <= 1; i++)
				{

					// Column i shifts right by bwidth * i, and each cell is inset by padding on
					// every side.
					Rectangle button = new Rectangle((int)position.X + bwidth * i + padding, (int)position.Y + (ct * bheight) + padding, bwidth - padding * 2, bheight - padding * 2);
					var mButton = pairs.Left;
					if (i == 1)
					{
						mButton = pairs.Right;
					}
					if (mButton != null)
					{
						var measure = spriteFont.MeasureString(mButton.Text) * scale;
						Vector2 textPos;
						// Only the cell matching the shared row and column gets the highlight fill
						// and a double two-pixel box.
						if (sequencerScreen.MixerRow == ct && sequencerScreen.MixerCol == i)
						{
							Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, button, mButton.HighlightColor);
							ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, button, Color.DarkGreen);
							Rectangle button2 = new Rectangle(button.X + 1, button.Y + 1, button.Width - 2, button.Height - 2);
							ExtendSpriteBatch.DrawBox(Solids.SpriteBatchManager.SpriteBatch, button2, Color.DarkGreen);
						}
						else
						{
							if (tex != null)
							{
								Solids.SpriteBatchManager.SpriteBatch.Draw(tex, button, new Rectangle(button.X,button.Y,button.Width,button.Height), Color.White);
								Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, button, mButton.HighlightColor * 0.5f);
							}
						}
						// Centers the scaled text in the cell.
						textPos = new Vector2(button.X + button.Width / 2 - measure.X / 2, button.Y + button.Height / 2 - measure.Y / 2);
						// Runs for the eight lx, ly pairs other than (0, 0), each drawing the text
						// in faint white at textPos before the colored pass.
						for (int lx = -1; lx < 2; lx++)
						{
							for (int ly = -1; ly < 2; ly++)
							{
								if (lx != 0 || ly != 0)
								{
									Solids.SpriteBatchManager.SpriteBatch.DrawString(spriteFont, mButton.Text, textPos, Color.White * 0.15f, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
								}
							}
						}
						Solids.SpriteBatchManager.SpriteBatch.DrawString(spriteFont, mButton.Text, textPos, mButton.TextColor, 0, Vector2.Zero, scale, SpriteEffects.None, 1);
						// The dark overlay is drawn after the text, so it covers both.
						if (!mButton.Enabled)
						{
							Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, button, Color.Black * 0.75f);
						}
					}
				}
				ct++;
			}
			
			Solids.SpriteBatchManager.EndBatch();
			return killMe;
		}

		public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState)
		{
			// Rebuilding first lets labels and colors show toggles made in the previous frame.
			GenerateButtons(inputState);
			if (inputState.IsKeyboardKeyDown(Keys.M) || inputState.IsMouseButtonDown(MouseButtons.RightMouse))
			{
				mLock = true;
			}
			// Hold-to-open: unless mLock is set, releasing RightShoulder or M returns true.
			if (!inputState.IsComboButtonDown(new ComboInput(){GamePadButton = Buttons.RightShoulder,Key = Keys.M}) && !mLock)
			{
				return true;
			}
			else if (inputState.IsKeyboardKeyJustPressed(Keys.Escape))
			{
				return true;
			}
			// Columns wrap between 0 and 1, and rows wrap across mixerButtons.Count below.
			if (inputState.CursorLeft)
			{
				sequencerScreen.MixerCol--;
				if (sequencerScreen.MixerCol < 0)
					sequencerScreen.MixerCol = 1;
			}

			if (inputState.CursorRight)
			{
				sequencerScreen.MixerCol++;
				if (sequencerScreen.MixerCol > 1)
					sequencerScreen.MixerCol = 0;
			}

			if (inputState.CursorDown)
			{
				sequencerScreen.MixerRow++;
				if (sequencerScreen.MixerRow >= mixerButtons.Count)
					sequencerScreen.MixerRow = 0;
			}

			if (inputState.CursorUp)
			{
				sequencerScreen.MixerRow--;
				if (sequencerScreen.MixerRow < 0)
					sequencerScreen.MixerRow = mixerButtons.Count - 1;
			}
			if (inputState.IsComboButtonJustPressed(new ComboInput(){GamePadButton = Buttons.A,Key = Keys.Enter}))
			{
				// Activates the selected cell through its ClickAction when Enabled is true.
				var cButton = mixerButtons[sequencerScreen.MixerRow];
				var button = cButton.Left;
				if (sequencerScreen.MixerCol == 1)
				{
					button = cButton.Right;
				}
				if (button.Enabled)
				{
					button.ClickAction?.Invoke();
				}
			}
			// A 0.1 dead zone, then a cubic response that keeps the stick's sign: full tilt adds
			// 0.025 per call, half tilt 0.003125; the result is clamped to 0..1.
			if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f)
			{
				channel.Mixer += inputState.CurrentState.GamePadState.ThumbSticks.Right.Y *
							   inputState.CurrentState.GamePadState.ThumbSticks.Right.Y *
							   inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 0.025f;
				if (channel.Mixer > 1)
					channel.Mixer = 1;
				if (channel.Mixer < 0)
					channel.Mixer = 0;
			}
			if (inputState.IsComboButtonJustPressed(new ComboInput(){GamePadButton = Buttons.RightStick,Key = Keys.E}))
			{
				// Steps the volume to the next eighth and wraps to 0 past the top.
				channel.Mixer = NextStep(channel.Mixer, 0.125f);
			}
			if (!editVolumeWithMouseMode)
			{
				// This local shadows the field written by Draw.
				int ct = 0;
				foreach (var pairs in mixerButtons)
				{
					for (int i = 0; i <= 1; i++)
					{

						Rectangle button = new Rectangle((int)position.X + bwidth * i + padding, (int)position.Y + (ct * bheight) + padding, bwidth - padding * 2, bheight - padding * 2);
						var mButton = pairs.Left;
						if (i == 1)
						{
							mButton = pairs.Right;
						}

						if (mButton != null)
						{
							if (mButton.Enabled)
							{
								// Hovering an enabled cell moves the shared selection there, and a
								// left click runs its action.
								if (button.Contains(inputState.CurrentState.MouseStatePosition))
								{
									sequencerScreen.MixerRow = ct;
									sequencerScreen.MixerCol = i;
									if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
									{
										mButton.ClickAction?.Invoke();
									}
								}
							}
						}
					}
					ct++;
				}
			}
			// Same rectangle as Draw's empty volume bar; a left click inside it starts a drag.
			Rectangle volEmpty = new Rectangle((int)position.X + padding, (int)position.Y + mixerHeight, (mixerWidth - padding), (30 - padding));
			if (volEmpty.Contains(inputState.CurrentState.MouseStatePosition))
			{
				if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse))
				{
					editVolumeWithMouseMode = true;
				}
			}

			// Releasing the left button ends a drag; holding it outside the window while not
			// dragging returns true.
			if (!inputState.CurrentState.IsMouseButtonDown(MouseButtons.LeftMouse))
			{
				editVolumeWithMouseMode = false;
			}
			else
			{
				Rectangle win = new Rectangle((int)position.X, (int)position.Y, mixerWidth, mixerHeight + 30);
				if (!win.Contains(inputState.CurrentState.MouseStatePosition))
				{
					if (!editVolumeWithMouseMode)
					{
						return true;
					}
				}
			}
			if (editVolumeWithMouseMode)
			{
				// Maps the mouse X onto the bar: bar X 304, width 436 and mouse X 522 give 218 /
				// 436 = 0.5, clamped to 0..1.
				int x = (int)(inputState.CurrentState.MouseStatePosition.X - volEmpty.X);
				float pct = ((float) x / volEmpty.Width);
				if (pct > 1f)
					pct = 1f;
				if (pct < 0)
					pct = 0;
				channel.Mixer = pct;
			}
			return false;
		}

		/// <summary>
		/// Returns the smallest multiple of stepSize that is above input and no more than 1, or 0
		/// if none. Input 0.3 with step 0.125 gives 0.375, and input 1 gives 0.
		/// </summary>
		public float NextStep(float input, float stepSize)
		{
			for (float i = stepSize; i <= 1f; i += stepSize)
			{
				if (input < i)
				{
					return i;
				}
			}

			return 0;
		}
	}
}
