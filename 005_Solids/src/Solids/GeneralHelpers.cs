/*
 * String, time, browser and texture-loading extension helpers. `ToCheckSum` turns a string into
 * the MD5 hash of its UTF-8 bytes, written as 32 lowercase hex characters. `OlderThan` compares
 * against local time, so `input` should be local time too. `FromFileName` converts the path to
 * forward slashes before loading.
 */
using System;
using System.Text;

namespace selbevex.Helpers
{
    using System.IO;
    using System.Security.Cryptography;

    public static class GeneralHelpers
    {
        public static string ToCheckSum(this string input)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(input)))
                {
                    byte[] hashBytes = md5.ComputeHash(stream);
                    return BitConverter.ToString(hashBytes).Replace("-", String.Empty).ToLower();
                }
            }

        }

        public static bool OlderThan(this DateTime input, TimeSpan time)
        {
            return DateTime.Now - input > time;
        }

        public static void OpenBrowser(this string url)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        public static Microsoft.Xna.Framework.Graphics.Texture2D FromFileName(this string fileName)
        {
            return TextureHelpers.FromFileName(PathHelper.FixPath(fileName));
        }
    }
}
