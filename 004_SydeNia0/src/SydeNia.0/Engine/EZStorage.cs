/*
 * Declares a callback type that receives a Stream to read from or write to.
 */
using System.IO;
using System.IO.Compression;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Color = Microsoft.Xna.Framework.Color;
using static selbevex.NGPackStorage;

namespace EZStorage
{
    public delegate void FileAction(Stream stream);
}
