/*
 * Shared mutable layout values: an indent step and a channel header width.
 */
using Microsoft.Xna.Framework;

namespace selbevex.ProModels
{
    public static class ProSettings
    {
        public static int DepthIndent = 20;
        public static int ChannelHeaderWidth = 256;
    }
}
