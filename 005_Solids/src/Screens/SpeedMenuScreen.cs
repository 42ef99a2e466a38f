/*
 * Shows a bottom panel over the sequencer screen that slides open and closed. Update eases
 * actualTop toward 200 while open and toward 0 once closeMe is set, and returns true once it falls
 * below 1. Draw shows either song and zoom/scroll readouts or one panel per effector of the
 * channel under the sequencer's cursor row. While drawing those panels it works out from the mouse
 * position which effector, parameter toggle or slider is hovered. UpdateInput acts on that hover
 * state, so a click uses what the latest Draw computed. UpdateInput also handles closing, mode
 * switching, zooming and scrolling.
 */
using selbevex.AudioEngine.Effects.Effectors;
using selbevex.Helpers;
using selbevex.Screens.Menus;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static selbevex.SongData;
using System;
using System.Linq;

namespace selbevex.Screens {
	public class SpeedMenuScreen : IInputableScreen {
		private bool isGamePad;
		private Assets assets;
		private SequencerScreen sequencerScreen;
		public bool IsActive {
			get;
			set;
		}
		private float opacity = 0.0f;
		/// <summary>
		/// Set in Draw and hit-tested in UpdateInput. Until the effector view has been drawn it is
		/// an empty rectangle, which contains no point.
		/// </summary>
		private Rectangle addPanelRect;
		/// <summary>
		/// Follows the lane holder at the sequencer's cursor row. If that row is out of range it
		/// keeps its last value, and it is null before the first match.
		/// </summary>
		Channel channel;
		/// <summary>
		/// Becomes true on a frame when no cursor direction is held. The cursor mode shortcuts wait
		/// for it, so a direction already held when the panel opens does not switch modes.
		/// </summary>
		bool hasReleased;
		private Vector2 mp;
		bool mouseMode;
		/// <summary>
		/// Chooses how the panel can be closed: by a shoulder button or Tab, or by mouse clicks.
		/// </summary>
		private bool wasTriggeredViaMouse = false;

		/// <summary>
		/// Current panel height in pixels. It is 0 when closed and approaches 200 when open, and it
		/// drives barTop and opacity.
		/// </summary>
		float actualTop = 0;
		bool closeMe = false;
		int statusBar = 30;

		/// <summary>
		/// Set in Draw and reused by UpdateInput for its mouse hit boxes.
		/// </summary>
		int barTop = 0;

		int frames = 0;

		public SpeedMenuScreen(Assets assets, SequencerScreen seqScreen, bool mouseTriggered) {
			this.assets = assets;
			sequencerScreen = seqScreen;
			this.wasTriggeredViaMouse = mouseTriggered;
		}

		public bool Draw(GameTime gameTime, SelbevexCoreGame game) {
			frames++;
			// Fades with the slide. For example, actualTop 100 gives opacity 0.5.
			float opacity = actualTop / 200;
			int barHeight = 199;

			// Example: bottomEdge 720 and actualTop 200 give barTop 720 - 200 - 30 = 490, leaving
			// a 30 px status strip below the bar.
			barTop = game.bottomEdge - (int)actualTop - statusBar;

			Solids.SpriteBatchManager.StartBatch();
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, 0, game.rightEdge, game.bottomEdge), Color.Black * (1 - (800.0f / actualTop)));
			Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, new Rectangle(0, barTop, game.rightEdge, barHeight), Color.White * 0.8f * opacity);

			int xOffset = 20;
			int fs = 55;
			Vector2 pos = new Vector2(xOffset, barTop + xOffset);

			if (!game.MasterSong.UsingProAutomation) {
				Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, "'" + game.MasterSong.Name + "' by " + game.MasterSong.Author, pos, Color.Black * opacity);

				// Button icons are drawn at half scale, in rows fs pixels apart. The left stick
				// row shows zoom and the right stick row shows scroll, matching the stick handling
				// in UpdateInput.
				Solids.SpriteBatchManager.SpriteBatch.Draw(assets.XboxButtons.GetTexture(), pos + new Vector2(0, fs * 2), Xbox360Game4.XboxButtons.GetSource(Xbox360Game4.XboxButtons.ButtonTypes.LeftStick), Color.White * opacity, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 1.0f);

				// A zoom of 1.5 is shown as "150.00%".
				Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, "Zoom: " + ((float)(sequencerScreen.HorizontalZoom * 100)).ToString("0.00") + "% x " + ((float)(sequencerScreen.VerticalZoom * 100)).ToString("0.00") + "%", pos + new Vector2(65, 8) + new Vector2(0, fs * 2), Color.Black * opacity);

				Solids.SpriteBatchManager.SpriteBatch.Draw(assets.XboxButtons.GetTexture(), pos + new Vector2(0, fs), Xbox360Game4.XboxButtons.GetSource(Xbox360Game4.XboxButtons.ButtonTypes.RightStick), Color.White * opacity, 0, Vector2.Zero, 0.5f, SpriteEffects.None, 1.0f);


				Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.textule, "Scroll: " + sequencerScreen.XScrollOffset + "x" + sequencerScreen.YScrollOffset, pos + new Vector2(65, 8) + new Vector2(0, fs), Color.Black * opacity);
			}
			else {
				if (channel != null) {
					// The hover selection is cleared every frame and rebuilt from the mouse
					// position below. selectedParam -1 means no parameter is hovered.
					selectedEffector = null;
					selectedParam = -1;
					int start = 15;
					foreach (var serializableEffectorShim in channel.Effectors) {
						EffectorManager.EffectorParam[] paras = serializableEffectorShim.Effector.GetParams();
						// Each parameter takes a 60 px column plus a 30 px margin, so three
						// parameters give a 210 px panel. Panels run left to right with a 15 px
						// gap.
						int width = (paras.Length * 60) + 30;
						Rectangle newa = new Rectangle(xOffset + start, barTop + xOffset, width, (int)actualTop - statusBar);
						if (newa.Contains(mp)) {
							selectedEffector = serializableEffectorShim;
						}
						float alpha = 0.8f;
						if (selectedEffector == serializableEffectorShim)
							alpha = 1.0f;
						Rectangle titleBox = new Rectangle(xOffset + start, barTop + xOffset, width, 22);
						Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, newa, new Color(24, 24, 24, 128) * opacity * alpha);
						Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, titleBox, new Color(255, 0, 255, 128) * opacity * alpha);
						// Black text, then white text offset by 1 px, gives a drop shadow.
						Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, serializableEffectorShim.EffectorName, newa.ToVector2(), Color.Black * opacity * alpha, 0, Vector2.Zero, new Vector2(0.85f, 0.85f), SpriteEffects.None, 1.0f);
						Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, serializableEffectorShim.EffectorName, newa.ToVector2() + new Vector2(1, 1), Color.White * opacity * alpha, 0, Vector2.Zero, new Vector2(0.85f, 0.85f), SpriteEffects.None, 1.0f);
						int offX = 0;
						int prm = 0;
						foreach (var ef in paras) {
							// Enumerable.First throws if no lane matches. So every effector
							// parameter needs an automation lane with the same effector name and
							// parameter index.
							Channel.AutomationLane lane = channel.AutomationLanes.First(x => x.Effector == serializableEffectorShim.EffectorName && x.EffectorParam == prm);
							TextureStorage.Unit toge = assets.Toggle_Auto;

							// The toggle shows the Auto texture when the lane is visible and the
							// Ui texture otherwise.
							if (!lane.IsVisible)
								toge = assets.Toggle_Ui;

							Rectangle toggleb = new Rectangle(newa.X + 14 + offX, newa.Y + 26, 41, 22);

							// Hovering a toggle selects it in toggle mode, so a click flips the
							// lane's visibility.
							if (toggleb.Contains(mp)) {
								selectedEffector = serializableEffectorShim;
								selectedParam = prm;
								modetoggle = true;
								Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, toggleb, Color.Black * 0.5f  * opacity);
							}

							ExtendSpriteBatch.Draw(Solids.SpriteBatchManager.SpriteBatch, toge, toggleb, Color.White * opacity * alpha);
							Rectangle slider = new Rectangle(newa.X + offX + 20, newa.Y + 50, 30, 110);
							// OverrideValue from 0 to 1 fills a 106 px track from the bottom up.
							// For example, 0.5 gives 53 px, whose top is 53 px below the track
							// top.
							int sizer = (int)(106 * lane.OverrideValue);
							Rectangle bar = new Rectangle(newa.X + offX + 22, (newa.Y + 52) + (106 - sizer), 26, sizer);

							float deltawoody = mp.Y - (newa.Y + 50);
							// Maps mouse height to a value: the slider top (Y+50) gives 1 and
							// Y+105 gives 0.5. The result is only stored while the slider contains
							// the mouse, which keeps it in the range (0, 1].
							float fake = (1 - (deltawoody / (float)110));

							int sizerfake = (int)(fake * 106);
							Rectangle fakebar = new Rectangle(newa.X + offX + 22, (newa.Y + 52) + (106 - sizerfake), 26, sizerfake);

							Color c = Color.Black * 0.5f;

							// Slider hover switches to slider mode. sliderValue is the value a
							// click or drag would write.
							if (slider.Contains(mp)) {
								selectedParam = prm;
								modetoggle = false;
								sliderValue = fake;
							}

							if (selectedEffector == serializableEffectorShim && selectedParam == prm && !modetoggle) {
								c = Color.Black;
							}

							// Parameter names are drawn rotated a quarter turn so they run down
							// beside each slider, again with a 1 px shadow.
							Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, ef.Name, newa.ToVector2() + new Vector2(offX + 20, 50), Color.Black * opacity * alpha, (float)Math.PI / 2, Vector2.Zero, new Vector2(0.75f, 0.75f), SpriteEffects.None, 1.0f);
							Solids.SpriteBatchManager.SpriteBatch.DrawString(assets.esfont, ef.Name, newa.ToVector2() + new Vector2(offX + 19, 51), Color.White * opacity * alpha, (float)Math.PI / 2, Vector2.Zero, new Vector2(0.75f, 0.75f), SpriteEffects.None, 1.0f);
							Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, slider, c * opacity * alpha);
							Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, bar, Color.White * opacity * alpha);

							// The green bar previews the hovered value over the stored value.
							if (selectedEffector == serializableEffectorShim && selectedParam == prm && !modetoggle) {
								Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, fakebar, Color.Green * 0.5f  * opacity * alpha);
							}

							offX += 60;
							prm++;
						}
						start += width + 15;
					}
					// The add-effector panel sits right after the last effector panel, and it
					// brightens on hover.
					addPanelRect = new Rectangle(xOffset + start, barTop + xOffset, 100, (int)actualTop - statusBar);
					Color panelColor = Color.Gray;
					float panelAlpha = 0.15f;
					if (addPanelRect.Contains(mp)) {
						panelAlpha = 0.9f;
					}
					Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, addPanelRect, panelColor * opacity  * panelAlpha);
					// Centres the 64x64 icon in the panel.
					Rectangle srcez = new Rectangle(addPanelRect.X + (addPanelRect.Width / 2) - 32, addPanelRect.Y + (addPanelRect.Height / 2) - 32, 64, 64);
					ExtendSpriteBatch.Draw(Solids.SpriteBatchManager.SpriteBatch, assets.AddChannel, srcez,  Color.White * opacity * panelAlpha);
				}
			}
			// Back button in the bottom-left corner. It uses the same rectangle as the click test
			// in UpdateInput.
			if (mouseMode) {
				Rectangle onBack = new Rectangle(0, game.bottomEdge - 30, 30, 30);
				Color col = Color.Purple;
				if (onBack.Contains(mp)) {
					col = Color.Green;
				}
				Solids.SpriteBatchManager.SpriteBatch.Draw(game.pixel, onBack, col);
			}

			Solids.SpriteBatchManager.EndBatch();

			return false;
		}

		/// <summary>
		/// Ignores close presses on the first input frame, so the press that opened the panel
		/// cannot close it at once.
		/// </summary>
		private bool startup = true;

		/// <summary>
		/// Written by Draw on every frame from the mouse position and read by UpdateInput.
		/// modetoggle tells a hovered toggle from a hovered slider.
		/// </summary>
		SerializableEffectorShim selectedEffector = null;
		int selectedParam = 0;

		bool modetoggle = false;
		float sliderValue = 0;

		public bool Update(GameTime gameTime, SelbevexCoreGame game) {
			// Only the upper bound of CursY is checked here.
			if (game.MasterSong.LaneHolders != null) {
				if (sequencerScreen.CursY < game.MasterSong.LaneHolders.Count) {
					channel = game.MasterSong.LaneHolders[sequencerScreen.CursY].LaneChannel;
				}
			}
			// Each call moves 25% of the remaining distance: 0, 50, 87.5, 115.6 and so on, never
			// quite reaching 200. When closing from 200, it drops below 1 after 19 calls, and only
			// then returns true.
			if (!closeMe)
				actualTop = MathHelper.Lerp(actualTop, 200, 0.25f);
			else {
				actualTop = MathHelper.Lerp(actualTop, 0, 0.25f);
				if (actualTop < 1)
					return true;
			}
			return false;
		}

		public bool UpdateInput(GameTime gameTime, SelbevexCoreGame game, StateAwareInputState inputState) {
			isGamePad = inputState.GamePadActive;
			mouseMode = inputState.MouseActive;

			mp = inputState.CurrentState.MouseStatePosition;

			// A toggle flips once per press. A slider, below, is written on every frame the button
			// is held, so dragging updates the value continuously.
			if (selectedEffector != null && selectedParam >= 0 && modetoggle && inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, MouseButton = MouseButtons.LeftMouse })) {
				var lan = channel.AutomationLanes.First(x => x.Effector == selectedEffector.EffectorName && x.EffectorParam == selectedParam);
				lan.IsVisible = !lan.IsVisible;
			}

			if (selectedEffector != null && selectedParam >= 0 && !modetoggle && inputState.IsComboButtonDown(new ComboInput { GamePadButton = Buttons.A, MouseButton = MouseButtons.LeftMouse })) {
				var lan = channel.AutomationLanes.First(x => x.Effector == selectedEffector.EffectorName && x.EffectorParam == selectedParam);
				lan.OverrideValue = sliderValue;
			}

			// A click on the add panel opens effector management for the current channel.
			if (addPanelRect.Contains(mp)) {
				if (inputState.IsComboButtonJustPressed(new ComboInput { GamePadButton = Buttons.A, MouseButton = MouseButtons.LeftMouse })) {
					sequencerScreen.ManageEffectors(game, channel, true);
				}
			}

			// When opened by keyboard or gamepad, the panel closes with Left Shoulder or Tab.
			if (!wasTriggeredViaMouse) {
				if (!startup && inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.LeftShoulder,
					Key = Keys.Tab
				})) {
					closeMe = true;
				}
			} else {
				// When opened by mouse, a click on the back button also opens the main menu. A
				// click above the panel area (200 px plus the 30 px status strip) just closes it.
				// Three stacked 109x63 boxes at the right choose a sequencer mode.
				if (mouseMode) {
					mp = inputState.CurrentState.MouseStatePosition;
					Rectangle onBack = new Rectangle(0, game.bottomEdge - 30, 30, 30);
					if (inputState.IsMouseButtonJustPressed(MouseButtons.LeftMouse)) {
						if (onBack.Contains(mp)) {
							MainMenu.Open(game, inputState, sequencerScreen);
							closeMe = true;
						}
						if (mp.Y < game.bottomEdge - 230) {
							closeMe = true;
						}
						if (new Rectangle(game.rightEdge - 223, barTop + 4, 109, 63).Contains(mp)) {
							sequencerScreen.RequestedMode = SequencerMode.LoopEditor;
							closeMe = true;
						}

						if (new Rectangle(game.rightEdge - 223, barTop + 68, 109, 63).Contains(mp)) {
							sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor;
							closeMe = true;
						}

						if (new Rectangle(game.rightEdge - 223, barTop + 131, 109, 63).Contains(mp)) {
							sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
							// The automation selection copies the sequencer selection. Its end
							// column is one past SelectEnd.X.
							sequencerScreen.xAutomationSelectStart = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectStart.X, (int)sequencerScreen.SelectStart.Y, 0);
							sequencerScreen.xAutomationSelectEnd = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectEnd.X + 1, (int)sequencerScreen.SelectEnd.Y, 0);

							closeMe = true;
						}

					}
				} else {
					// If the panel was opened by mouse and the mouse is no longer active, it
					// closes.
					closeMe = true;
				}
			}
			startup = false;

			// In the automation editor, the face buttons and F9–F12 choose which automation to
			// edit and close the panel: A/F9 gives 0, B/F11 gives 1, X/F10 gives 2 and Y/F12 gives
			// 3.
			if (sequencerScreen.Mode == SequencerMode.AutomationEditor) {
				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.A,
					Key = Keys.F9
				})) {
					sequencerScreen.CurrentAutomationEdit = 0;
					closeMe = true;
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.Y,
					Key = Keys.F12
				})) {
					sequencerScreen.CurrentAutomationEdit = 3;
					closeMe = true;
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.B,
					Key = Keys.F11
				})) {
					sequencerScreen.CurrentAutomationEdit = 1;
					closeMe = true;
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.X,
					Key = Keys.F10
				})) {
					sequencerScreen.CurrentAutomationEdit = 2;
					closeMe = true;
				}
			}

			// In playback, the same buttons toggle whether each coloured automation shows, and the
			// panel stays open.
			if (sequencerScreen.Mode == SequencerMode.PlayBack) {
				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.A,
					Key = Keys.F9
				})) {
					game.UserSettings.GreenAutomationInPlayback = !game.UserSettings.GreenAutomationInPlayback;
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.Y,
					Key = Keys.F12
				})) {
					game.UserSettings.YellowAutomationInPlayback = !game.UserSettings.YellowAutomationInPlayback;
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.B,
					Key = Keys.F11
				})) {
					game.UserSettings.RedAutomationInPlayback = !game.UserSettings.RedAutomationInPlayback;
				}

				if (inputState.IsComboButtonJustPressed(new ComboInput {
					GamePadButton = Buttons.X,
					Key = Keys.F10
				})) {
					game.UserSettings.BlueAutomationInPlayback = !game.UserSettings.BlueAutomationInPlayback;
				}
			}

			// Resets both zoom axes to 150%.
			if (inputState.IsComboButtonJustPressed(new ComboInput {
				GamePadButton = Buttons.LeftStick,
				Key = Keys.NumPad0
			})) {
				sequencerScreen.VerticalZoom = 1.5f;
				sequencerScreen.HorizontalZoom = 1.5f;
			}

			if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.Y) > 0.1f) {
				// Zoom changes in proportion to itself and the frame time, past a 0.1 dead zone.
				// For example, zoom 1.5, a 1/60 s frame and the stick fully down give +0.025.
				// Pushing up shrinks the zoom.
				double zoomAfterLeftY = sequencerScreen.VerticalZoom * gameTime.ElapsedGameTime.TotalSeconds * -inputState.CurrentState.GamePadState.ThumbSticks.Left.Y;
				sequencerScreen.VerticalZoom += (float)zoomAfterLeftY;
			}

			if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Left.X) > 0.1f) {
				double zoomAfterLeftX = sequencerScreen.HorizontalZoom * gameTime.ElapsedGameTime.TotalSeconds * inputState.CurrentState.GamePadState.ThumbSticks.Left.X;
				sequencerScreen.HorizontalZoom += (float)zoomAfterLeftX;
			}

			if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y) > 0.1f) {
				// Cursor and scroll move together. Truncation means nothing moves until the stick
				// passes 0.625 (1/1.6), and full deflection moves 1 per call. Only the X axis is
				// clamped at 0.
				sequencerScreen.CursY -= (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 1.6f);
				sequencerScreen.YScrollOffset -= (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.Y * 1.6f);
			}

			if (Math.Abs(inputState.CurrentState.GamePadState.ThumbSticks.Right.X) > 0.1f) {
				sequencerScreen.CursX += (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.X * 1.6f);
				sequencerScreen.XScrollOffset += (int)(inputState.CurrentState.GamePadState.ThumbSticks.Right.X * 1.6f);

				if (sequencerScreen.XScrollOffset < 0)
					sequencerScreen.XScrollOffset = 0;
				if (sequencerScreen.CursX < 0)
					sequencerScreen.CursX = 0;

			}

			if (!inputState.CursorRight && !inputState.CursorDown && !inputState.CursorLeft && !inputState.CursorUp) {
				hasReleased = true;
			}

			// Cursor direction shortcuts switch editor modes only outside playback, and only after
			// hasReleased is set.
			if (sequencerScreen.Mode != SequencerMode.PlayBack) {
				if (hasReleased) {
					if (inputState.CursorLeft || inputState.IsKeyboardKeyJustPressed(Keys.F2)) {
						sequencerScreen.RequestedMode = SequencerMode.TriggerFxEditor;
						closeMe = true;
					}

					if (inputState.CursorUp || inputState.IsKeyboardKeyJustPressed(Keys.F1)) {
						sequencerScreen.RequestedMode = SequencerMode.LoopEditor;
						closeMe = true;
					}

					if (inputState.CursorDown || inputState.IsKeyboardKeyJustPressed(Keys.F3)) {

						sequencerScreen.RequestedMode = SequencerMode.AutomationEditor;
						// Same selection copy as the mouse button for the automation editor.
						sequencerScreen.xAutomationSelectStart = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectStart.X, (int)sequencerScreen.SelectStart.Y, 0);
						sequencerScreen.xAutomationSelectEnd = new SequencerScreen.AutomationPackedPosition((int)sequencerScreen.SelectEnd.X + 1, (int)sequencerScreen.SelectEnd.Y, 0);

						closeMe = true;
					}
				}
			}
			return false;
		}

	}
}
