/*
 * Describes a texture entry that either holds its Texture2D directly or fetches it through the
 * game's content object, passing itself so the loader can read its fields. Every call to
 * GetTexture or GetSize sets TTL back to 0, whichever source supplies the texture.
 */
using Microsoft.Xna.Framework.Graphics;

namespace selbevex
{
    public class TextureStorage
    {
        public class Unit
        {
            public string FullPath { get; set; }
            public string TextureName { get; set; }
            public Texture2D StoredTexture { get; set; }
            public int TTL { get; set; }
            public Microsoft.Xna.Framework.Graphics.Texture2D GetTexture()
            {
                TTL = 0;
                if (StoredTexture != null)
                {
                    return StoredTexture;
                }
                else
                {
                    // Returns whatever the loader gives back, null included, without checking it.
                    return SelbevexCoreGame.GameShortCut.content.GetTexture(this);
                }
            }

            public Microsoft.Xna.Framework.Vector2 GetSize()
            {
                TTL = 0;
                if (StoredTexture != null)
                {
                    return new Microsoft.Xna.Framework.Vector2(StoredTexture.Width, StoredTexture.Height);
                }
                else
                {
                    var texture = SelbevexCoreGame.GameShortCut.content.GetTexture(this);
                    // A null from the loader yields a zero size rather than an exception, so
                    // callers cannot tell a missing texture from a zero-sized one.
                    if (texture == null)
                        return Microsoft.Xna.Framework.Vector2.Zero;
                    return new Microsoft.Xna.Framework.Vector2(texture.Width, texture.Height);
                }
            }
        }
    }
}
