using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{
    using Microsoft.Xna.Framework.Media;

    /// <summary>
    /// Owns the texture unload loop. Units are registered in TSList and reloaded on demand by
    /// GetTexture after being unloaded.
    /// </summary>
    public class Content
    {
        public ExtendedContentManager CM { get; set; }

        public static bool quit = false;

        /// <summary>
        /// The TextureStore is the class farest away from drawing, a texture is requested and then loaded, within this class we also set up a system
        /// to remove them after a certain amount of inactivity
        /// </summary>
        public static List<TextureStorage.Unit> TSList = new List<TextureStorage.Unit>();

        public Content(ExtendedContentManager cm)
        {
            CM = cm;
        }

        /// <summary>
        /// Simple static boolean for the task thread that manages how res is being loaded
        /// This may be redundant now.
        /// </summary>
        public static bool amloading = false;

        /// <summary>
        /// The init method, at the moment we're only starting a background thread to mit memory usage.
        /// </summary>
        public void Init()
        {
            // Starts the cleanup loop. Calling Init twice would run two loops over the same static
            // lists.
            Task.Factory.StartNew(RunUpdate, TaskCreationOptions.LongRunning);
        }

     
        private void TextureSideLoad(TextureStorage.Unit ts)
        {
            var path = ts.FullPath;
            System.Diagnostics.Debug.WriteLine("Loading:" + path);
            if (!string.IsNullOrEmpty(path))
            {
                var temp = CM.Load<Texture2D>(path, false);
                ts.StoredTexture = temp;
                // A fresh load counts as a use, so the next Update passes start counting from
                // zero.
                ts.TTL = 0;
            }
        }

        /// <summary>
        /// Use this method to get a resource (only textures at the moment.
        /// </summary>
        /// <param name="ts"></param>
        /// <returns></returns>
        public Texture2D GetTexture(TextureStorage.Unit ts)
        {
            if (ts != null)
            {
                if (ts.StoredTexture != null)
                {
                    // Every access resets the counter. A texture is unloaded only after more than
                    // maxTTL Update passes without a GetTexture call.
                    ts.TTL = 0;
                    return ts.StoredTexture;
                }

                var p = ts.FullPath;
                if (!string.IsNullOrEmpty(p))
                {
                    TextureSideLoad(ts);

                    return ts.StoredTexture;
                }
            }

            // A null unit or an empty path yields the shared blank texture instead of null.
            return Solids.BlankTexture;
        }

        public async void RunUpdate()
        {
            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
            Thread.CurrentThread.IsBackground = true;
       
            while (!quit)
            {
                // With maxTTL 2 and a 10 second delay, the counter goes 1, 2, 3 over three passes.
                // The texture is disposed on the third untouched pass, about 30 seconds after its
                // last use.
                await Update(2);
                await Task.Delay(TimeSpan.FromSeconds(10));// this delay period is for memory management mit
            }
        }

        /// <summary>
        /// The update method which handles items having their ttl upped or unloading unused items.
        /// God bless anyone that touches this in the future.
        /// </summary>
        /// <param name="maxTTL"></param>
        public async Task Update(int maxTTL)
        {
            try
            {
                
                foreach (var ts in TSList)
                {
                    ts.TTL++;
                    // The unit stays in TSList with a null texture, so GetTexture can reload it
                    // from FullPath later.
                    if (ts.TTL > maxTTL && (ts.StoredTexture != null))
                    {
                        System.Diagnostics.Debug.WriteLine("removing texture:" + ts.FullPath);
                        try
                        {
                            // Dispose errors are swallowed so one texture cannot stop the rest of
                            // the pass.
                            ts.StoredTexture.Dispose();
                        }
                        catch
                        {
                        }
         
                        ts.StoredTexture = null;
                    }
                }
            }
            catch
            {
                // If TSList is modified during the foreach, enumeration throws and the rest of
                // this pass is skipped. The next pass runs it again.
                System.Diagnostics.Debug.WriteLine("update failed");
            }

            try
            {
            var songlist1 = new List<KeyValuePair<System.Guid, NGPackStorageEngine.WrappedCacheItem>>();
            var songlist = new List<Guid>();
            // Collects every Loop and BetterLoop guid referenced by any block of the master song.
            // Cache items matching one of these are kept.
            foreach (var c in SelbevexCoreGame.GameShortCut.MasterSong.Channels)
            {
                foreach (var x in c.Blocks)
                {
                    {
                        if (x.Value?.BetterLoop != null)
                        {
                            if (!songlist.Contains(x.Value.BetterLoop.Value))
                            {
                                songlist.Add(x.Value.BetterLoop.Value);
                            }
                        }
                    }
                    if (x.Value?.Loop != null)
                    {
                        if (!songlist.Contains(x.Value.Loop.Value))
                        {
                            songlist.Add(x.Value.Loop.Value);
                        }
                    }
                }
            }
            List<KeyValuePair<Guid, NGPackStorageEngine.WrappedCacheItem>> cached;
            // The snapshot is taken under the lock, so the cache can change while this pass walks
            // the copy.
            lock (NGPackStorageEngine.WrappedCache) cached = NGPackStorageEngine.WrappedCache.ToList();
            foreach (var wc in cached)
            {
                DateTime TNOW = DateTime.Now;
                // Only items idle for more than 3 seconds are candidates.
                if ((TNOW - wc.Value.LastAccessed).TotalSeconds > 3)
                {
                    // Evicts an item when no collected guid equals its LoopGuid or OldLoopGuid,
                    // which is always the case for an empty list. RamLimited evicts any idle item,
                    // even one still referenced by the song.
                    if (!(songlist.Any() && !songlist.All(x => wc.Value.LoopGuid != x && wc.Value.OldLoopGuid != x )) || SelbevexCoreGame.GameShortCut.RamLimited)
                    {
                        songlist1.Add(wc);
                    }
                 
                }
            }

            foreach (var ch in songlist1)
            {
                // Disposes first, then removes the entry, taking the lock once per item.
                ch.Value.Dispose();
                lock (NGPackStorageEngine.WrappedCache) NGPackStorageEngine.WrappedCache.Remove(ch.Key);
            }
            }
            catch
            {
                System.Diagnostics.Debug.WriteLine("cleanup failed");
            }
        }
    }
}
