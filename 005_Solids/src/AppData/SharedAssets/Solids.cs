/*
 * Keeps process-wide static state: content and sprite batch managers, a blank texture, background
 * textures keyed by Guid, and status text such as LoadingMessage, which ProgressInstance can set.
 * SpriteBatchManager must be assigned before ProgressManager.Draw runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace selbevex
{
    public static class Solids
    {
        public static string CurrentErrorMessage;
        public static DiscordManager DiscordManager = new DiscordManager();
        public static ExtendedContentManager DefaultContentManager
        {
            get;
            set;
        }
        public static SpriteBatchManager SpriteBatchManager { get; set; }

        public static Microsoft.Xna.Framework.Graphics.Texture2D BlankTexture { get; set; }
        public static Guid VizGuid = Guid.Parse("1d98a6ff-70cc-4a8f-9e9a-c2acaf98a372");
        public static Dictionary<Guid, Microsoft.Xna.Framework.Graphics.Texture2D> VizBgs = new Dictionary<Guid, Microsoft.Xna.Framework.Graphics.Texture2D>();
        public static bool ProMode { get; set; }
        public static string LoadingMessage { get; set; }
    }
}
