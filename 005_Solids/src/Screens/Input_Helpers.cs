/*
 * Supplies the direction inputs for movement and scrolling, building a fresh ComboInput on every
 * property read so that a change to the SwapWASD user setting takes effect at the next read
 * without any caching. The arrow inputs pair a D-pad button with a key, while the scroll inputs
 * carry only a key. The two key sets are split between the groups: by default the arrows use the
 * arrow keys and scrolling uses WASD, and with SwapWASD set the two groups trade.
 */
using Microsoft.Xna.Framework.Input;

namespace selbevex.Screens
{
    public static class ComboButtons
    {
        public static ComboInput UpArrow
        {
            get => new ComboInput
            {
                GamePadButton = Buttons.DPadUp,
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.W : Keys.Up
            };
        }
        public static ComboInput DownArrow
        {
            get => new ComboInput
            {
                GamePadButton = Buttons.DPadDown,
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.S : Keys.Down
            };
        }
        public static ComboInput LeftArrow
        {
            get => new ComboInput
            {
                GamePadButton = Buttons.DPadLeft,
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.A : Keys.Left
            };
        }

        public static ComboInput RightArrow
        {
            get => new ComboInput
            {
                GamePadButton = Buttons.DPadRight,
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.D : Keys.Right
            };
        }

        /// <summary>
        /// No GamePadButton is set, so scrolling has no D-pad binding here. Each key is the
        /// opposite pick from the matching arrow; with SwapWASD false, UpArrow is Up and UpScroll
        /// is W.
        /// </summary>
        public static ComboInput UpScroll
        {
            get => new ComboInput
            {
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.Up : Keys.W
            };
        }

        public static ComboInput DownScroll
        {
            get => new ComboInput
            {
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.Down : Keys.S
            };
        }

        public static ComboInput LeftScroll
        {
            get => new ComboInput
            {
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.Left : Keys.A
            };
        }

        public static ComboInput RightScroll
        {
            get => new ComboInput
            {
                Key = SelbevexCoreGame.GameShortCut.UserSettings.SwapWASD ? Keys.Right : Keys.D
            };
        }
    }
}
