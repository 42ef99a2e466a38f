/*
 * Names mouse buttons, the X buttons, scroll directions and navigation back and forward.
 */
namespace dorvezo.Screens
{
    public enum MouseButtons
    {
        LeftMouse,
        RightMouse,
        MiddleMouse,
        X1,
        X2,
        ScrollUp,
        ScrollDown,
        NavigateBack,
        NavigateForward
    }
}
