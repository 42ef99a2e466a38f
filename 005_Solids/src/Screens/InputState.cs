/*
 * Captures one snapshot of gamepad, keyboard, mouse and touch state and answers press and release
 * queries against it. The constructor reads each device once and derives a virtual mouse position
 * from one or two touch points, so every query on the same instance sees the same frame. The down
 * queries record which device last reported a press in CurrentlyActiveInput, while the up queries
 * leave it unchanged. Mouse and wheel queries depend on the game window being active.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using System.Linq;

namespace selbevex.Screens
{
    /// <summary>
    /// Touch data in mouse-like form: the point count, a virtual cursor, and the spread of the
    /// first two points.
    /// </summary>
    public class TouchMouseEmuState
    {
        public Vector2 VirtualMousePosition { get; set; }
        public int NumberOfPoints { get; set; }
        public float DistanceBetweenFirstTwoPoints { get; set; }
    }

    public class InputState
    {
        public Vector2 MouseStatePosition;
        public GamePadState GamePadState;
        public KeyboardState KeyboardState;
        public MouseState MouseState;
        public TouchCollection TouchPanelState;
        public TouchMouseEmuState TouchEmuState;


        /// <summary>
        /// With touchPadActive true, MouseStatePosition keeps its default zero vector instead of
        /// the real cursor.
        /// </summary>
        public InputState(bool touchPadActive)
        {
            // Only player one's gamepad is read.
            GamePadState = GamePad.GetState(PlayerIndex.One);
            KeyboardState = Keyboard.GetState();
            MouseState = Mouse.GetState(SelbevexCoreGame.GameShortCut.Window);

            TouchEmuState = new TouchMouseEmuState();
            TouchPanelState = TouchPanel.GetState();

            if (!touchPadActive)
            {
                MouseStatePosition = MouseState.Position.ToVector2();
            }

            // With one touch the virtual cursor is that point; with two it is their midpoint, so
            // points at (0,0) and (100,0) give (50,0) and a distance of 100. With three or more
            // points only the count is updated.
            if (TouchPanelState.IsConnected)
            {
                TouchEmuState.NumberOfPoints = TouchPanelState.Count;

                if (TouchPanelState.Count == 1)
                {
                    TouchEmuState.VirtualMousePosition = TouchPanelState.First().Position;
                }

                if (TouchPanelState.Count == 2)
                {
                    TouchEmuState.VirtualMousePosition = Vector2.Lerp(TouchPanelState[0].Position, TouchPanelState[1].Position, 0.5f);
                    TouchEmuState.DistanceBetweenFirstTwoPoints = Vector2.Distance(TouchPanelState[0].Position, TouchPanelState[1].Position);
                }
            }
        }

        /// <summary>
        /// These are not read from MouseState; they stay false unless set through their setters.
        /// </summary>
        public bool WheelUp { get; set; }
        public bool WheelDown { get; set; }
        /// <summary>
        /// Last device reported pressed by a down query; None until one reports a press.
        /// </summary>
        public InputType CurrentlyActiveInput = InputType.None;

        public bool IsGamePadButtonDown(Buttons button)
        {
            bool action = GamePadState.IsButtonDown(button);
            if (action)
                CurrentlyActiveInput = InputType.GamePad;
            return action;
        }
        public bool IsGamePadButtonUp(Buttons button)
        {
            return GamePadState.IsButtonUp(button);
        }
        public bool IsKeyboardKeyDown(Keys key)
        {
            bool action = KeyboardState.IsKeyDown(key);
            if (action)
                CurrentlyActiveInput = InputType.Keyboard;
            return action;
        }
        public bool IsKeyboardKeyUp(Keys key)
        {
            return KeyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// Returns false for every button while the game window is inactive; a single touch point
        /// counts as a left press.
        /// </summary>
        public bool IsMouseButtonDown(MouseButtons button)
        {
            bool action = false;

            if (SelbevexCoreGame.GameShortCut.IsActive)
            {
                if (button == MouseButtons.LeftMouse && (MouseState.LeftButton == ButtonState.Pressed || TouchEmuState.NumberOfPoints == 1))
                    action = true;

                if (button == MouseButtons.RightMouse && MouseState.RightButton == ButtonState.Pressed)
                    action = true;

                if (button == MouseButtons.MiddleMouse && MouseState.MiddleButton == ButtonState.Pressed)
                    action = true;

                if (button == MouseButtons.ScrollUp && WheelUp)
                    action = true;

                if (button == MouseButtons.ScrollDown && WheelDown)
                    action = true;

                if (button == MouseButtons.NavigateBack && MouseState.XButton1 == ButtonState.Pressed)
                    action = true;

                if (button == MouseButtons.NavigateForward && MouseState.XButton2 == ButtonState.Pressed)
                    action = true;
            }

            if (action)
                CurrentlyActiveInput = InputType.Mouse;

            return action;

        }
        /// <summary>
        /// Reports every button as up while the window is inactive. A single touch keeps the left
        /// button down. Buttons with no branch here, including NavigateBack and NavigateForward,
        /// return false.
        /// </summary>
        public bool IsMouseButtonUp(MouseButtons button)
        {
            if (!SelbevexCoreGame.GameShortCut.IsActive)
            {

                return true;
            }
            else if (button == MouseButtons.LeftMouse && MouseState.LeftButton == ButtonState.Released && TouchEmuState.NumberOfPoints != 1)
                return true;
            else if (button == MouseButtons.RightMouse && MouseState.RightButton == ButtonState.Released)
                return true;
            else if (button == MouseButtons.MiddleMouse && MouseState.MiddleButton == ButtonState.Released)
                return true;
            else if (button == MouseButtons.ScrollUp && !WheelUp)
                return true;
            else if (button == MouseButtons.ScrollDown && !WheelDown)
                return true;
            else
                return false;


        }
    }
}
