/*
 * Names the input device kinds, plus None for no device.
 */
namespace dorvezo.Screens
{
    public enum InputType
    {
        None,
        GamePad,
        Keyboard,
        Mouse
    }
}
