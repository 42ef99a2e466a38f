/*
 * Describes a texture by path and the content manager that loads it, caching the loaded texture
 * and a TTL that content.update ages.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace selbevex
{
	public class textureStor
	{
		public textureStor ()
		{
		}
	    public static int idctr = 0;
		public class unit
		{
            public ExtendedContentManager ECM { get; set; } // what conetn manager loaded this

            public string FullPath { get; set; }
			public string TextureName { get; set; }
            public Texture2D StoredTexture { get; set; }
            /// <summary>
            /// Counts sweep ticks since last use; reset to 0 by every accessor here and in content.
            /// </summary>
            public int TTL { get; set; }

			public Texture2D GetTexture()
			{
				TTL = 0;
				if (StoredTexture != null)
					return StoredTexture;
				else
					return content.texture (this);
			}

			public Vector2 GetSize()
			{
				TTL = 0;
				if (StoredTexture != null)
					return new Vector2 (StoredTexture.Width, StoredTexture.Height);
				else
				{
					// Returns Vector2.Zero when the texture is not yet available, which includes
					// the first call that triggers its load.
					var a = content.texture (this);
				    if (a == null)
				        return Vector2.Zero;
                    return new Vector2 (a.Width, a.Height);
				}
			}

		}
	}

}
