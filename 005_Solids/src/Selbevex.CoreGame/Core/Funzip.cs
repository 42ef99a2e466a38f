/*
 * Compresses a string with GZip and carries the result as a string whose characters each hold one
 * compressed byte, and UnZip reverses this. Both directions map characters to bytes one to one by
 * casting. Only text whose characters all fall in 0–255 round-trips unchanged, because a higher
 * character keeps just its low byte.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace selbevex
{
    class Funzip
    {
        public static string Zip(string value)
        {
            byte[] bytes = new byte[value.Length];
            int i = 0;
            foreach (char c in value.ToCharArray())
            {
                bytes[i++] = (byte)c;
            }


            MemoryStream ms = new MemoryStream();
            GZipStream gzip = new GZipStream(ms, CompressionMode.Compress);
            gzip.Write(bytes, 0, bytes.Length);
            // Closing the GZip stream first flushes its buffered data and writes the trailer;
            // reading ms before this would give incomplete output.
            gzip.Close();
            bytes = ms.ToArray();
            StringBuilder builder = new StringBuilder(bytes.Length);
            foreach (byte b in bytes)
            {
                builder.Append((char)b);
            }
            ms.Close();
            gzip.Dispose();
            ms.Dispose();

            return builder.ToString();
        }
        public static string UnZip(string sData)
        {
            byte[] bytes = new byte[sData.Length];
            int i = 0;
            foreach (char c in sData)
            {
                bytes[i++] = (byte)c;
            }

            MemoryStream ms = new MemoryStream(bytes);
            GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress);
            bytes = new byte[1024];
            StringBuilder builder = new StringBuilder();
            int count;

            
            // Read returns 0 only at the end of the decompressed data, and each chunk of up to
            // 1024 bytes is widened back to characters.
            while ((count = gzip.Read(bytes, 0, bytes.Length)) != 0)
            {
                for (i = 0; i < count; i++)
                    builder.Append((char)bytes[i]);
            }

            gzip.Close();
            ms.Close();
            gzip.Dispose();
            ms.Dispose();

            return builder.ToString();
        }
    }
}
