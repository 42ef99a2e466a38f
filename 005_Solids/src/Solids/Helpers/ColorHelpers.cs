/*
 * Maps a float to a color whose red is one minus the input cubed and whose green is the input.
 */
using Microsoft.Xna.Framework;

namespace selbevex.Helpers
{
    public static class ColorHelpers
    {
        public static Color ToRedToGreenColor(this float input)
        {
            var blue = input * input * input;
            return new Color(1 - blue, input, 0f);
        }
    }
}
