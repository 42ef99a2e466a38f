/*
 * Keeps texture and cached-audio memory bounded with a background sweep. init starts runUpdate,
 * which calls update and then waits ten seconds, in a loop. Each sweep ages the texture units in
 * TSList and unloads those unused for more than maxTTL sweeps, then disposes cache entries idle
 * over three seconds unless a loop still used by the master song references them. Textures reload
 * on demand through texture.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;

namespace selbevex
{
  public class content
  {
    private const int mxfiles = 200;
    /// <summary>
    /// Setting quit ends the sweep loop once the current delay finishes.
    /// </summary>
    static public bool quit = false;
    static public int idctr = 0;
    static public GraphicsDevice gfx;
    static public string tempfile = null;
    public static List<textureStor.unit> TSList = new List<textureStor.unit>();
    static public bool amloading = false;
    public static void init ()
    {
      Task.Factory.StartNew (runUpdate, TaskCreationOptions.LongRunning);
    }

    static void textureSideLoad (textureStor.unit ts)
    {
      var ecm = ts.ECM;
      var fpath = ts.FullPath;
      if (!string.IsNullOrEmpty (fpath))
      {
        Texture2D t = null;
        t = ecm.Load<Texture2D> (fpath, false);
        ts.StoredTexture = t;
        ts.TTL = 0;
      }
    }
    public static Texture2D texture (textureStor.unit ts)
    {
      if (ts != null)
      {
        if (ts.StoredTexture != null)
        {
          ts.TTL = 0;
          return ts.StoredTexture;
        }
        else
        {
          var fpath = ts.FullPath;
          if (!string.IsNullOrEmpty (fpath))
          {
            // The load is synchronous, but this call still falls through to return null; later
            // calls get the loaded texture from StoredTexture.
            textureSideLoad (ts);
          }
        }
      }
      return null;
    }
    public async static void runUpdate ()
    {
      // These settings apply to the thread running before the first await; later iterations may
      // resume on other thread-pool threads.
      Thread.CurrentThread.Priority = ThreadPriority.Lowest;
      Thread.CurrentThread.IsBackground = true;
      while (!quit)
      {
        await update (2);
        await Task.Delay (TimeSpan.FromSeconds (10));
      }
    }

    public static async Task update (int maxTTL)
    {
      // Any exception, such as TSList changing during enumeration, ends the texture sweep early
      // and is only logged.
      try
      {
        foreach (var ts in TSList)
        {
          ts.TTL++;
          // Access resets TTL to 0, so with maxTTL 2 an unused texture survives two sweeps and is
          // disposed on the third, about 30 seconds later. The unit stays in TSList and can
          // reload.
          if (ts.TTL > maxTTL)
          {
            if (ts.StoredTexture != null)
            {
              Debug.WriteLine ("removing texture:" + ts.FullPath);
              try
              {
                ts.StoredTexture.Dispose ();
              }
              catch { }
              ts.StoredTexture = null;
            }
          }
        }
      }
      catch
      {
        Debug.WriteLine ("update failed");
      }
      var removeItems = new List<KeyValuePair<Guid, NGPackStorageEngine.WrappedCacheItem>>();
      var usedLoops = new List<Guid>();
      foreach (var c in SelbevexCoreGame.GameShortCut.MasterSong.Channels)
      {
        foreach (var b in c.Blocks)
        {
          if (b.Value.BetterLoop.HasValue)
          {
            if (!usedLoops.Contains(b.Value.BetterLoop.Value))
            {
              usedLoops.Add(b.Value.BetterLoop.Value);
            }
          }
          if (b.Value.Loop.HasValue)
          {
            if (!usedLoops.Contains(b.Value.Loop.Value))
            {
              usedLoops.Add(b.Value.Loop.Value);
            }
          }
        }
      }
      foreach(var wc in NGPackStorageEngine.WrappedCache.ToList())
      {
          var nw = DateTime.Now;
          if((nw - wc.Value.LastAccessed).TotalSeconds > 3)
          {
            if (!SelbevexCoreGame.GameShortCut.RamLimited)
            {
              if (usedLoops.Any())
              {
                // An entry is kept when some used loop equals its LoopGuid or OldLoopGuid; under
                // RamLimited, or with no loops in use, every idle entry is removed.
                if (!usedLoops.All(x => x != wc.Value.LoopGuid && x != wc.Value.OldLoopGuid))
                {
                  continue;
                }
              }
            }
            removeItems.Add(wc);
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
