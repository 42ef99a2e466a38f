/*
 * Groups an optional keyboard key, gamepad button and mouse button; each may be null.
 */
using Microsoft.Xna.Framework.Input;

namespace dorvezo.Screens
{
    public struct ComboInput
    {
        public Keys? Key;
        public Buttons? GamePadButton;
        public MouseButtons? MouseButton;
    }
}
