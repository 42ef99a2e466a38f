/*
 * Bundles a name, a texture and 128 float values.
 */
namespace selbevex
{
    public class AutomationTypes
    {
        /// <summary>
        /// Each instance starts with 128 values, all zero.
        /// </summary>
        public float[] Data = new float[128];
        public Microsoft.Xna.Framework.Graphics.Texture2D Image;
        public string Name;
    }
}
