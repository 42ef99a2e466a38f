/*
 * Hands a headline, message and icon to a new progress instance. A null headline or message
 * returns early, before any instance is created.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{
    public static class Messaging
    {
        public static void NewMessage(string headline, string message, Texture2D icon, int Playerindex = 0) {
            if (headline == null || message == null) return;
            var messageProgress = new ProgressManager.ProgressInstance()
            {Text = headline, SubText = message, Texture = icon};
        }
    }
}
