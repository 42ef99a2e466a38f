/*
 * Holds one lazily loaded texture per unit together with its content manager, path and TTL.
 * Reading the texture or its size resets TTL to 0, which keeps content.update from unloading it; a
 * missing texture is fetched through content.texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{
  public class textureStor
  {
    public textureStor () { }
    public static int idctr = 0;

    public class unit
    {
      public ExtendedContentManager ECM { get; set; }
      public string FullPath { get; set; }
      public string TextureName { get; set; }
      public Texture2D StoredTexture { get; set; }
      public int TTL { get; set; }
      public Texture2D GetTexture ()
      {
        this.TTL = 0;
        if (this.StoredTexture != null)
        {
          return this.StoredTexture;
        }
        return content.texture (this);
      }
      public Vector2 GetSize ()
      {
        this.TTL = 0;
        if (this.StoredTexture != null)
        {
          return new Vector2 (this.StoredTexture.Width, this.StoredTexture.Height);
        }
        var tex = content.texture (this);
        // Zero is returned while the unit has no path or the loading call gave back null.
        if (tex == null) return Vector2.Zero;
        return new Vector2 (tex.Width, tex.Height);
      }
    }
  }
}
