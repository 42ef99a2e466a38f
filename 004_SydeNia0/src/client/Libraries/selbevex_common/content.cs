/*
 * Keeps lazily loaded textures and cached sound wrappers in memory only while they are in use.
 * Callers reach textures through textureStor units in TSList, which load on demand and reset a TTL
 * counter whenever touched. After init starts a background thread, it calls update every ten
 * seconds; update ages each unit's TTL, disposes textures left idle too long, then evicts
 * NGPackStorageEngine cache entries that are idle and whose loops no song channel still
 * references.
 */
using System;
using Microsoft.Xna.Framework;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;
using Microsoft.Xna.Framework.Audio;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;

namespace selbevex
{
    public class content
    {
        private const int mxfiles = 200;
        /// <summary>
        /// Setting this ends the runUpdate loop after its current delay.
        /// </summary>
        public static bool quit = false;
        public static int idctr = 0;
        public static string tempfile = null;
        /// <summary>
        /// Only units in this list are aged and evicted by update; a unit not added here keeps its
        /// texture until disposed elsewhere.
        /// </summary>
        public static List<textureStor.unit> TSList = new List<textureStor.unit>();
        public static bool amloading = false;  // we are loading textures so drop any background tasks as they can block and affect our threads.
        public static GraphicsDevice gfx;

        public static void init()
        {
            // init should be called once; each call starts another sweeper loop.
            new Thread(runUpdate).Start();
        }

        /// <summary>
        /// Loads the texture synchronously through the unit's own content manager and stores it on
        /// the unit with a fresh TTL.
        /// </summary>
        static void textureSideLoad(textureStor.unit ts)
        {
            var ecm = ts.ECM;
            var path = ts.FullPath;

            if (!string.IsNullOrEmpty(path))
            {
                Texture2D newTexture = null;
                newTexture = ecm.Load<Texture2D>(path, false);
                ts.StoredTexture=newTexture;
                ts.TTL = 0;
            }
        }

        /// <summary>
        /// Returns the cached texture if present; otherwise it loads it into the unit but still
        /// returns null on that call, so the caller gets the texture on its next request.
        /// </summary>
        public static Texture2D texture(textureStor.unit ts)
        {
            
            if (ts != null)
            {
                if (ts.StoredTexture != null)
                {
                    ts.TTL = 0;
                    return ts.StoredTexture;
                }
                var path = ts.FullPath;
                if (!string.IsNullOrEmpty(path))
                {
                    textureSideLoad(ts);
                }
            }
            return null;
        }

        public static async void runUpdate()
        {
            // Lowest priority and background status keep the sweep from competing with the game
            // and from keeping the process alive on exit.
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            Thread.CurrentThread.IsBackground = true;
            while (!quit)
            {
                // A maxTTL of 2 with a ten second tick means a texture untouched for three ticks,
                // about 30 seconds, is freed: TTL goes 1, 2, then 3, which exceeds 2.
                update(2);
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }

        public static async Task update(int maxTTL)
        {
            try
            {
                    foreach (var ts in TSList)
                    {
                            ts.TTL++;
                            // Access paths reset TTL to 0, so only textures nobody asked for since
                            // the last few ticks pass this test.
                            if (ts.TTL > maxTTL)
                            {
                                if (ts.StoredTexture != null)
                                {
                                    Debug.WriteLine("removing texture:" + ts.FullPath);
                                    // A failed Dispose is ignored so the reference is still
                                    // cleared and the unit reloads on next use.
                                    try
                                    {
                                        ts.StoredTexture.Dispose();
                                    }
                                    catch
                                    {

                                    }
                                    ts.StoredTexture = null;
                                }
                            }
                    }
                
            }
            catch
            {
                Debug.WriteLine("update failed");
            }


            
            // Entries are gathered first and removed afterwards, since the dictionary cannot
            // change while being enumerated.
            var removeItems = new List<KeyValuePair<Guid, NGPackStorageEngine.WrappedCacheItem>>();
            var usedLoops = new List<Guid>();
            foreach (var c in SelbevexCoreGame.GameShortCut.MasterSong.Channels)
            {
                foreach (var b in c.Blocks)
                {
                    if (b.Value.BetterLoop != null)
                    {
                        if (!usedLoops.Contains((Guid)b.Value.BetterLoop))
                        {
                            usedLoops.Add((Guid)b.Value.BetterLoop);
                        }
                    }
                    if (b.Value.Loop != null)
                    {
                        if (!usedLoops.Contains((Guid)b.Value.Loop))
                        {
                            usedLoops.Add((Guid)b.Value.Loop);
                        }
                    }
                }
            }
            // ToList copies the entries so this pass reads a fixed set even while other code
            // touches the cache.
            foreach (var wc in NGPackStorageEngine.WrappedCache.ToList())
            {
                {
                    var nw = DateTime.Now;
                    // Entries used in the last three seconds are kept whatever their loop.
                    if ((nw - wc.Value.LastAccessed).TotalSeconds > 3)
                    {
                        // An entry is evicted only if neither its current nor its old loop id
                        // appears in any block of any channel of the master song; with no loops in
                        // use every idle entry goes.
                        if (usedLoops.Count() == 0 || usedLoops.All(x => x != wc.Value.LoopGuid && x != wc.Value.OldLoopGuid))
                        {
                            removeItems.Add(wc);
                        }
                    }
                }
            }

            foreach (var rwc in removeItems)
            {
                rwc.Value.Dispose();
                NGPackStorageEngine.WrappedCache.Remove(rwc.Key);
            }

        }

        }
}
