/*
 * Builds `Texture2D` objects from several sources: product images fetched over HTTP, local files,
 * a circular crop of an existing texture and a generated QR code. The product getters cache what
 * they download on the product object, so each image is fetched at most once per product. Download
 * and file loading decode with `SelbevexCoreGame.GameShortCut.GraphicsDevice`, while `ElipseCrop`
 * and `ToQRCodeTexture` use the device they are given. Every load and download runs synchronously
 * on the calling thread.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using static global::valleVio.DataModels;
using System.Linq;
using QRCoder;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace selbevex.Helpers
{
    public static class TextureHelpers
    {
        /// <summary>
        /// Returns the cached thumbnail or downloads it from the first image URL, where "x.png"
        /// becomes "x_tmb.jpg". With no images it returns null and caches nothing, so the next call
        /// checks again.
        /// </summary>
        public static Texture2D GetImage(this NGProductExtended product)
        {
            if(product.ProductImage != null)
            {
                return product.ProductImage;
            }
            else
            {
                Texture2D tempTexture = null;
                if (product.Images != null && product.Images.Count > 0)
                {
                    tempTexture = DownloadImage(product.Images.First().Replace(".png", "_tmb.jpg"));
                    product.ProductImage = tempTexture;
                }              
                   
                    return tempTexture;
            }
        }        
        
        /// <summary>
        /// Same caching scheme as `GetImage`, using the blur variant of the first URL. "a.jpg"
        /// becomes "a.png" and then "a_blur.jpg"; "a.png" goes straight to "a_blur.jpg".
        /// </summary>
        public static Texture2D GetBlur(this NGProductExtended product)
        {
            if(product.ProductImageBlur != null)
            {
                return product.ProductImageBlur;
            }
            else
            {
                Texture2D tempTexture = null;
                if (product.Images != null && product.Images.Count > 0)
                {
                    tempTexture = DownloadImage(product.Images.First().Replace(".jpg", ".png").Replace(".png", "_blur.jpg"));
                    product.ProductImageBlur = tempTexture;
                }
              
                

                return tempTexture;
            }
        }
        
        /// <summary>
        /// Blocks until the whole response is read and decoded into a texture.
        /// </summary>
        public static Texture2D DownloadImage(string imageUrl)
        {
            WebClient wc = new WebClient();
            Stream stream = wc.OpenRead(imageUrl);
            var texture = Texture2D.FromStream(SelbevexCoreGame.GameShortCut.GraphicsDevice, stream);
            stream.Flush();
            stream.Close();
            wc.Dispose();
            return texture;
        }
        /// <summary>
        /// Opens the path exactly as given; `GeneralHelpers.FromFileName` normalises slashes before
        /// calling here.
        /// </summary>
        public static Texture2D FromFileName(string imageUrl)
        {
            var stream = File.OpenRead(imageUrl);
            var texture = Texture2D.FromStream(SelbevexCoreGame.GameShortCut.GraphicsDevice, stream);
            stream.Flush();
            stream.Close();
            return texture;
        }


        /// <summary>
        /// Stretches `input` onto a `desiredWidth` × `desiredHeight` render target and reads its
        /// pixels back as packed ints. It then clears every pixel whose distance from the centre is
        /// `radius / 2` or more and writes the result to a second render target, which it returns.
        /// Setting the render target to null leaves the device drawing to the back buffer, whatever
        /// target was set before the call.
        /// </summary>
        public static Texture2D ElipseCrop(Texture2D input, GraphicsDevice gd, int desiredWidth, int desiredHeight, int radius)
        {
            
            RenderTarget2D _destinationTarget = new RenderTarget2D(gd, desiredWidth, desiredHeight, false, SurfaceFormat.Color, DepthFormat.Depth24);
            SpriteBatch spriteBatch = new SpriteBatch(gd);
           
            gd.SetRenderTarget(_destinationTarget);


            spriteBatch.Begin();
            spriteBatch.Draw(input, new Rectangle(0, 0, desiredWidth, desiredHeight), Microsoft.Xna.Framework.Color.White);
            spriteBatch.End();

            // Release the GPU back to drawing to the screen.


            gd.SetRenderTarget(null);
            // Pixels are read as 32-bit values, one per `SurfaceFormat.Color` texel, in row-major
            // order to match `index` below.
            int[] data1 = new int[_destinationTarget.Width * _destinationTarget.Height];
            Rectangle temp_rect = new Rectangle(0, 0, _destinationTarget.Width, _destinationTarget.Height);
            _destinationTarget.GetData<int>(0, temp_rect, data1, 0, _destinationTarget.Width * _destinationTarget.Height);

            RenderTarget2D _destinationTarget2 = new RenderTarget2D(gd, desiredWidth, desiredHeight, false, SurfaceFormat.Color, DepthFormat.Depth24);
            
            // Example: a 100 × 100 target with `radius` 100 has its centre at (50, 50) and keeps
            // pixels closer than 50, which is the inscribed circle.
            Vector2 center = new Vector2(desiredWidth / 2.0f, desiredHeight / 2.0f);
            for (int y=0;y<desiredHeight;y++)            {
                for (int x = 0; x < desiredWidth; x++)
                {
                    int index = (desiredWidth * y) + x;

                    float distance =Vector2.Distance(center, new Vector2(x, y));
                    if (distance < radius / 2.0f)
                    {
                        //nothing
                    }
                    else
                    {
                        // Zero sets all four channels to 0, giving transparent black.
                        data1[index] = 0;
                    }                    
                  
                    
                   
                }
            }

            _destinationTarget2.SetData<int>(data1);
            return _destinationTarget2;
        }

        /// <summary>
        /// Encodes `input` as a QR code with error-correction level Q, at 20 pixels per module,
        /// with black dark modules on white. The library's bitmap bytes are decoded by
        /// `Texture2D.FromStream`.
        /// </summary>
        public static Texture2D ToQRCodeTexture(this string input, GraphicsDevice graphicsDevice)
        {
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(input, QRCodeGenerator.ECCLevel.Q);
                using (BitmapByteQRCode qrCode = new BitmapByteQRCode(qrCodeData))
                {
                    byte[] qrCodeImage = qrCode.GetGraphic(20,new byte[3], new byte[] { 255, 255, 255 });
                    using (MemoryStream ms = new MemoryStream(qrCodeImage))
                    {
                        return Texture2D.FromStream(graphicsDevice, ms);
                    }
                }
            }
        }

    }

}
