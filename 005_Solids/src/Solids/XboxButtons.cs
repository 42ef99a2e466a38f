using Microsoft.Xna.Framework;

namespace Xbox360Game4
{
    // The pad-button sprite sheets (Assets.XboxButtons, Assets.HoldXboxButtons:
    // Interface\GuiImages\xboxButtons / HoldxboxButtons) are grids of 105 x 105 cells,
    // four to a row, in the order of ButtonTypes. The names are those used in the
    // GPHold / GPPress columns of Content\controls\*.csv.
    public static class XboxButtons
    {
        public const int CellSize = 105;
        public const int CellsPerRow = 4;

        public enum ButtonTypes
        {
            AButton,
            BButton,
            XButton,
            YButton,
            LeftShoulder,
            RightShoulder,
            LeftTrigger,
            RightTrigger,
            LeftStick,
            RightStick,
            Back,
            Start,
            DpadUp,
            DpadDown,
            DpadLeft,
            DpadRight
        }

        public static Rectangle GetSource(ButtonTypes button)
        {
            int index = (int)button;
            return new Rectangle((index % CellsPerRow) * CellSize, (index / CellsPerRow) * CellSize, CellSize, CellSize);
        }
    }
}
