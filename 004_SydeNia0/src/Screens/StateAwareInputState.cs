using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace selbevex.Screens
{
    public struct ComboInput
    {
        public Keys? Key;
        public Buttons? GamePadButton;
        public MouseButtons? MouseButton;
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
