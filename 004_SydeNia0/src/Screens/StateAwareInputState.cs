/*
 * Turns two snapshots of input into edge events such as just pressed, held and just released, and
 * tracks which kind of device was used last. Each frame, BeginUpdate installs the new snapshot,
 * then any queries run, then EndUpdate moves it into PreviousState. Every edge query compares
 * CurrentState against PreviousState. The cursor and scroll properties are not pure reads, because
 * they can change the last-active device.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace selbevex.Screens
{
    /// <summary>
    /// One logical input bound to an optional key, pad button and mouse button; it fires if any
    /// non-null part fires, and never fires when all three are null.
    /// </summary>
    public struct ComboInput
    {
        public Keys? Key;
        public Buttons? GamePadButton;
        public MouseButtons? MouseButton;

        public ComboInput(Keys? key, Buttons? gamePadButton = null, MouseButtons? mouseButton = null)
        {
            Key = key;
            GamePadButton = gamePadButton;
            MouseButton = mouseButton;
        }
    }

    /// <summary>
    /// Keeps the previous and the current InputState of a frame, so that a screen can ask what was
    /// just pressed, what is held and what was just released, and which kind of input was used last.
    /// </summary>
    public class StateAwareInputState
    {
        /// <summary>
        /// A stick push counts only when an axis crosses from at most 0.5 to above 0.5, so 0.3 to
        /// 0.7 fires but 0.7 to 0.9 does not.
        /// </summary>
        private const float StickThreshold = 0.5f;

        /// <summary>
        /// Stays None until some input is seen; BeginUpdate and StickJustPushed overwrite it.
        /// </summary>
        private InputType lastActiveInput = InputType.None;

        public InputState PreviousState { get; private set; }

        public InputState CurrentState { get; private set; }

        public bool MouseActive => lastActiveInput == InputType.Mouse;

        public bool GamePadActive => lastActiveInput == InputType.GamePad;

        /// <summary>
        /// Each direction passes an axis signed so that positive means that direction; down negates
        /// Y, so a stick at Y = -0.8 yields 0.8 and fires.
        /// </summary>
        public bool CursorUp => IsComboButtonJustPressed(ComboButtons.UpArrow) || StickJustPushed(s => s.Left.Y);

        public bool CursorDown => IsComboButtonJustPressed(ComboButtons.DownArrow) || StickJustPushed(s => -s.Left.Y);

        public bool CursorLeft => IsComboButtonJustPressed(ComboButtons.LeftArrow) || StickJustPushed(s => -s.Left.X);

        public bool CursorRight => IsComboButtonJustPressed(ComboButtons.RightArrow) || StickJustPushed(s => s.Left.X);

        public bool ScrollUp => IsComboButtonJustPressed(ComboButtons.UpScroll) || StickJustPushed(s => s.Right.Y);

        public bool ScrollDown => IsComboButtonJustPressed(ComboButtons.DownScroll) || StickJustPushed(s => -s.Right.Y);

        public bool ScrollLeft => IsComboButtonJustPressed(ComboButtons.LeftScroll) || StickJustPushed(s => -s.Right.X);

        public bool ScrollRight => IsComboButtonJustPressed(ComboButtons.RightScroll) || StickJustPushed(s => s.Right.X);

        public void BeginUpdate()
        {
            BeginUpdate(new InputState(false));
        }

        /// <summary>
        /// The first call seeds PreviousState with the same snapshot, so all deltas start at zero.
        /// </summary>
        public void BeginUpdate(InputState state)
        {
            CurrentState = state;
            if (PreviousState == null)
                PreviousState = state;

            // ScrollWheelValue is cumulative, so the step is the difference between frames; 240
            // then 360 gives 120 and sets WheelUp.
            int wheel = CurrentState.MouseState.ScrollWheelValue - PreviousState.MouseState.ScrollWheelValue;
            CurrentState.WheelUp = wheel > 0;
            CurrentState.WheelDown = wheel < 0;

            // Later checks override earlier ones, so in one frame gamepad beats mouse and mouse
            // beats keyboard. Keyboard wins whenever any key is merely held, not only on change.
            if (CurrentState.KeyboardState.GetPressedKeyCount() > 0)
                lastActiveInput = InputType.Keyboard;
            // Compares the whole mouse state, so moving the pointer alone switches to Mouse.
            if (CurrentState.MouseState != PreviousState.MouseState)
                lastActiveInput = InputType.Mouse;
            if (CurrentState.GamePadState.Buttons != PreviousState.GamePadState.Buttons ||
                CurrentState.GamePadState.DPad != PreviousState.GamePadState.DPad ||
                CurrentState.GamePadState.ThumbSticks != PreviousState.GamePadState.ThumbSticks)
                lastActiveInput = InputType.GamePad;
        }

        /// <summary>
        /// Must follow all of the frame's queries; without it the old snapshot stays as
        /// PreviousState, and a held button keeps reporting just pressed.
        /// </summary>
        public void EndUpdate()
        {
            PreviousState = CurrentState;
        }

        public bool IsKeyboardKeyDown(Keys key) => CurrentState.IsKeyboardKeyDown(key);

        public bool IsKeyboardKeyUp(Keys key) => CurrentState.IsKeyboardKeyUp(key);

        public bool IsKeyboardKeyJustPressed(Keys key) => CurrentState.IsKeyboardKeyDown(key) && !PreviousState.KeyboardState.IsKeyDown(key);

        public bool IsMouseButtonDown(MouseButtons button) => CurrentState.IsMouseButtonDown(button);

        public bool IsMouseButtonJustPressed(MouseButtons button) => CurrentState.IsMouseButtonDown(button) && !PreviousState.IsMouseButtonDown(button);

        public bool IsComboButtonDown(ComboInput input)
        {
            return (input.Key.HasValue && CurrentState.IsKeyboardKeyDown(input.Key.Value)) ||
                   (input.GamePadButton.HasValue && CurrentState.IsGamePadButtonDown(input.GamePadButton.Value)) ||
                   (input.MouseButton.HasValue && CurrentState.IsMouseButtonDown(input.MouseButton.Value));
        }

        /// <summary>
        /// The gamepad part is written inline against PreviousState.GamePadState instead of using a
        /// helper.
        /// </summary>
        public bool IsComboButtonJustPressed(ComboInput input)
        {
            return (input.Key.HasValue && IsKeyboardKeyJustPressed(input.Key.Value)) ||
                   (input.GamePadButton.HasValue && CurrentState.IsGamePadButtonDown(input.GamePadButton.Value) && !PreviousState.GamePadState.IsButtonDown(input.GamePadButton.Value)) ||
                   (input.MouseButton.HasValue && IsMouseButtonJustPressed(input.MouseButton.Value));
        }

        /// <summary>
        /// Released means up now and down in the previous frame, checked per bound device.
        /// </summary>
        public bool IsComboButtonJustReleased(ComboInput input)
        {
            return (input.Key.HasValue && CurrentState.IsKeyboardKeyUp(input.Key.Value) && PreviousState.KeyboardState.IsKeyDown(input.Key.Value)) ||
                   (input.GamePadButton.HasValue && CurrentState.IsGamePadButtonUp(input.GamePadButton.Value) && PreviousState.GamePadState.IsButtonDown(input.GamePadButton.Value)) ||
                   (input.MouseButton.HasValue && !CurrentState.IsMouseButtonDown(input.MouseButton.Value) && PreviousState.IsMouseButtonDown(input.MouseButton.Value));
        }

        /// <summary>
        /// Reading a stick also marks the gamepad active when a push is detected.
        /// </summary>
        private bool StickJustPushed(System.Func<GamePadThumbSticks, float> axis)
        {
            bool pushed = axis(CurrentState.GamePadState.ThumbSticks) > StickThreshold && axis(PreviousState.GamePadState.ThumbSticks) <= StickThreshold;
            if (pushed)
                lastActiveInput = InputType.GamePad;
            return pushed;
        }
    }

    public enum InputType
    {
        None,
        GamePad,
        Keyboard,
        Mouse
    }

    public enum MouseButtons
    {
        LeftMouse,
        RightMouse,
        MiddleMouse,
        X1,
        X2,
        ScrollUp,
        ScrollDown,
        NavigateBack,      // Mouse button 4 - typically "Back" button on gaming mice
        NavigateForward    // Mouse button 5 - typically "Forward" button on gaming mice
    }
}
