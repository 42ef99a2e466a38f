/*
 * Takes one snapshot of gamepad 0, the keyboard and the mouse at construction, and answers button
 * queries against it. It records in CurrentlyActiveInput the kind of device whose "down" query
 * last returned true. Mouse queries also check whether the game window is active, and wheel
 * movement comes from WheelUp and WheelDown, which are set from outside rather than read from the
 * snapshot.
 */
using selbevex;
using Microsoft.Xna.Framework.Input;

namespace dorvezo.Screens
{
    public class InputState
    {
        public GamePadState GamePadState;
        public KeyboardState KeyboardState;
        public MouseState MouseState;
        /// <summary>
        /// Changed only by the Down methods when they return true. Up queries never change it.
        /// </summary>
        public InputType CurrentlyActiveInput = InputType.None;
        public InputState()
        {
            this.GamePadState = GamePad.GetState(0);
            this.KeyboardState = Keyboard.GetState();
            // Mouse state is read relative to the game window.
            this.MouseState = Mouse.GetState(Game1.GameShortCut.Window);
        }

        public bool WheelUp { get; set; }
        public bool WheelDown { get; set; }

        public bool IsGamePadButtonDown(Buttons button)
        {
            var isDown= GamePadState.IsButtonDown(button);
            if(isDown)
                CurrentlyActiveInput = InputType.GamePad;
            return isDown;
        }

        public bool IsGamePadButtonUp(Buttons button) => GamePadState.IsButtonUp(button);

        public bool IsKeyboardKeyDown(Keys key)
        {
            var isDown = KeyboardState.IsKeyDown(key);
            if (isDown)
                CurrentlyActiveInput = InputType.Keyboard;
            return isDown;
        }

        public bool IsKeyboardKeyUp(Keys key) => KeyboardState.IsKeyUp(key);

        public bool IsMouseButtonDown(MouseButtons button)
        {
            bool isActive = false;
            

            // While the game window is inactive, every mouse button reads as not down and the
            // active input is left unchanged.
            if (Game1.GameShortCut.IsActive)
            {
                if (button == MouseButtons.LeftMouse && MouseState.LeftButton == ButtonState.Pressed)
                    isActive = true;

                if (button == MouseButtons.RightMouse && MouseState.RightButton == ButtonState.Pressed)
                    isActive = true;

                if (button == MouseButtons.MiddleMouse && MouseState.MiddleButton == ButtonState.Pressed)
                    isActive = true;

                if (button == MouseButtons.ScrollUp && WheelUp)
                    isActive = true;

                if (button == MouseButtons.ScrollDown && WheelDown)
                    isActive = true;

                if (button == MouseButtons.NavigateBack && MouseState.XButton1 == ButtonState.Pressed)
                    isActive = true;

                if (button == MouseButtons.NavigateForward && MouseState.XButton2 == ButtonState.Pressed)
                    isActive = true;
            }
            if (isActive)
            {
                CurrentlyActiveInput = InputType.Mouse;
            }
            return isActive;
        }


        /// <summary>
        /// An inactive window reads as released for every button. Otherwise NavigateBack,
        /// NavigateForward and any unmatched value return false.
        /// </summary>
        public bool IsMouseButtonUp(MouseButtons button)
        {
            if (!Game1.GameShortCut.IsActive)
            {
                return true;
            }
                

            if (button == MouseButtons.LeftMouse && MouseState.LeftButton == ButtonState.Released)
                return true;

            if (button == MouseButtons.RightMouse && MouseState.RightButton == ButtonState.Released)
                return true;

            if (button == MouseButtons.MiddleMouse && MouseState.MiddleButton == ButtonState.Released)
                return true;

            if (button == MouseButtons.ScrollUp && !WheelUp)
                return true;

            if (button == MouseButtons.ScrollDown && !WheelDown)
                return true;

            return false;
        }

    }
}
