using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;

namespace BriroLin
{
	/// <summary>
	/// Content manager whose loads go through ReadAsset. ContentLoad only registers a lazily loaded
	/// texture entry in content.TSList; it does not load anything.
	/// </summary>
	public class ExtendedContentManager : ContentManager
	{
		//================== internal =================

		public ExtendedContentManager(System.IServiceProvider serviceProvider) : base(serviceProvider)
		{

		}


		public virtual T Load<T>(string assetName, bool doNotCache)
		{
			string rawPath = this.RootDirectory + "\\" + assetName;
			if(assetName.StartsWith("\\")) assetName = assetName.Substring(1);

			// Any load failure returns default(T), which is null for Texture2D. Callers check for
			// null rather than catching.
			try
			{
				return ReadAsset<T>(assetName, null);
			}
			catch
			{
				return default(T);
			}
		}

		public textureStor.unit ContentLoad(string filename)
		{
			textureStor.unit t1 = new textureStor.unit { 
				TextureName = filename.Replace("\\\\", "\\"), 
				FullPath = (this.RootDirectory + "\\" + filename.Replace("\\\\", "\\")).Replace("/\\", "\\").Replace("NonPackContent\\", ""), 
				TTL = 0, 
				StoredTexture = null, 
				ECM = this 
			};
			// Registering every entry lets the background pass age it and release its texture
			// later.
			content.TSList.Add(t1);
			return t1;
		}
	}


	/// <summary>
	/// loads and stores a texture and some meta data (last accessed, path)
	/// </summary>
	public class textureStor
	{
		static public int idctr = 0;

		/// <summary>
		/// holds a stored texture. 
		/// each texture is loaded only when necessary, not when the game starts
		/// </summary>
		public class unit
		{
			/// <summary>
			/// the content manager that loads the texture
			/// </summary>
			public ExtendedContentManager ECM { get; set; }

			/// <summary>
			/// where the file resides on the file system
			/// </summary>
			public string FullPath { get; set; }

			/// <summary>
			/// the unformatted content path
			/// </summary>
			public string TextureName { get; set; }

			/// <summary>
			/// what it is
			/// </summary>
			public Texture2D StoredTexture { get; set; }

			/// <summary>
			/// how long since it was accessed
			/// </summary>
			public int TTL { get; set; }

			/// <summary>
			/// called by anything that wants to use the texture for any reason - generally a sprite batch
			/// </summary>
			/// <returns></returns>
			public Texture2D GetTexture()
			{
				// A reset TTL keeps update from disposing this texture for another maxTTL passes.
				TTL = 0;

				if (StoredTexture != null)
				{
					return StoredTexture;
				}
				//Catch all for when we havent loaded it just call the main load function again
				else
				{
					// May return null when FullPath is empty or the load fails.
					return content.texture(this);
				}
			}


			/// <summary>
			/// Requests a size from the game.
			/// Returns Vector2.Zero if it could not be loaded.
			/// </summary>
			/// <returns></returns>
			public Vector2 GetSize()
			{
				TTL = 0;

				if (StoredTexture != null) { return (new Vector2(StoredTexture.Width, StoredTexture.Height)); }
				else
				{
					Texture2D texture = content.texture(this);
					if (texture == null) return Vector2.Zero;
					return (new Vector2(texture.Width, texture.Height));
				}
			}
		}
	}


	/// <summary>
	/// loads textures when necessary - a background thread releases them when unused
	/// </summary>
	public class content
	{
		/// <summary>
		/// max background loaded files
		/// </summary>
		const int mxfiles = 200;

		public static bool quit = false;
		public static int idctr = 0;
		public static GraphicsDevice gfx;
		public static String tempfile = null;

		public static List<textureStor.unit> TSList = new List<textureStor.unit>();

		/// <summary>
		/// starts the background thread that releases unused textures
		/// </summary>
		public static void init()
		{
			// runUpdate marks this thread as background itself, so it does not keep the process
			// alive.
			Thread t = new Thread(new ThreadStart(runUpdate));
			t.Start();
		}

		/// <summary>
		/// loads texture from disk and assigns it to StoredTexture
		/// </summary>
		/// <param name="ts"></param>
		static void textureSideLoad(textureStor.unit ts)
		{
			ExtendedContentManager ECM = ts.ECM;

			//full path
			string path = ts.FullPath;

			if (string.IsNullOrEmpty(path) == false)
			{
				Texture2D tex = null;
				// tex may be null on failure. TTL is reset either way.
				tex = ECM.Load<Texture2D>(path, false);
				ts.StoredTexture = tex;
				ts.TTL = 0;
			}
		}

		/// <summary>
		/// old texture loader - helps the other function load stuff
		/// </summary>
		/// <param name="ts"></param>
		/// <returns></returns>
		public static Texture2D texture(textureStor.unit ts)
		{
			//garumphs around to see if its been loaded and is stored yet if its been loaded once
			if (ts != null)
			{
				if (ts.StoredTexture != null)
				{
					ts.TTL = 0;
					return ts.StoredTexture;
				}

				string path = ts.FullPath;
				if (string.IsNullOrEmpty(path) == false)
				{
					textureSideLoad(ts);
					return ts.StoredTexture;
				}
			}
			return null;
		}



		static public bool amloading = false;
		#region threaded loader

		/// <summary>
		/// a thread that works in the background to release unused textures
		/// </summary>
		static public void runUpdate()
		{
			System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
			System.Threading.Thread.CurrentThread.IsBackground = true;

			// TTL restarts at 0 on each use. With maxTTL 4 and 2000 ms sleeps, the fifth pass sees
			// TTL 5 > 4, so an unused texture is disposed after roughly 10 seconds.
			while (quit == false)
			{
				update(4);
				System.Threading.Thread.Sleep(2000);
				System.Threading.Thread.Sleep(0);
			}
		}

		/// <summary>
		/// update the TTL for each tstore, increments the counter until if reaches a maximum, at which point it releases itself
		/// </summary>
		/// <param name="maxTTL"></param>
		public static void update(int maxTTL)
		{
			// Any exception, including TSList changing during the loop, ends this pass early. The
			// next pass starts over.
			try
			{
				foreach (textureStor.unit ts in TSList)
				{
					ts.TTL++;
					if (ts.TTL > maxTTL && ts.StoredTexture != null)
					{
						System.Diagnostics.Debug.WriteLine("removing texture:" + ts.FullPath);
						// Once StoredTexture is null, the next GetTexture or GetSize reloads it
						// from FullPath.
						ts.StoredTexture.Dispose();
						ts.StoredTexture = null;
					}
				}
			}
			catch
			{
				System.Diagnostics.Debug.WriteLine("update failed");
			}
		}
		#endregion
	}
}
