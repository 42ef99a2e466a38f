/*
 * Reads a plain-text table of contents of "path|position|length" records and serves those byte
 * ranges from the matching .DAT file, opened through the XNA/MonoGame TitleContainer. ContentTOC
 * fills its dictionary once in the constructor. GetFile and GetFileStream each reopen the .DAT and
 * copy one entry into memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;

namespace TOCSystem
{
    public class ContentTOC
    {
        public string TocName = "";
        public Dictionary<string, WORMDirectoryEntry> WORMToc;

        private bool HaveRead = false;

        public ContentTOC(string toc)
        {
            // Collapses ".TOC.TOC" so the .DAT name later derived by replacing ".TOC" does not
            // become ".DAT.DAT".
            this.TocName = toc.Replace(".TOC.TOC", ".TOC");
            WORMToc = new Dictionary<string, WORMDirectoryEntry>();
            PopulateWORMToc();
        }

        /// <summary>
        /// Names containing "preinstall" are skipped, leaving the dictionary empty. Otherwise '\n'
        /// is dropped, text is split on '\r', and lines with fewer than three '|' fields are
        /// ignored. ".wav.mono." becomes "." in the key, the first of duplicate keys wins, and
        /// non-numeric numbers throw FormatException.
        /// </summary>
        public Dictionary<string, WORMDirectoryEntry> PopulateWORMToc()
        {
            if (!this.TocName.Contains("preinstall"))
            {
                using (Stream answerFile = TitleContainer.OpenStream(TocName))
                {
                    using (StreamReader reader2 = new StreamReader(answerFile))
                    {
                        string toc = reader2.ReadToEnd();
                        string tocClean = toc.Replace("\n", "");
                        string[] tocLines = tocClean.Split("\r".ToCharArray());
                        foreach (string tocLine in tocLines)
                        {
                            string[] tocLineSplit = tocLine.Split("|".ToCharArray());
                            if (tocLineSplit.Length > 2)
                            {
                                if (!WORMToc.ContainsKey(tocLineSplit[0].Replace(".wav.mono.", ".")))
                                {
                                    WORMToc.Add(tocLineSplit[0].Replace(".wav.mono.", "."), new WORMDirectoryEntry(tocLineSplit[0].Replace(".wav.mono.", "."), Convert.ToInt64(tocLineSplit[1]), Convert.ToInt64(tocLineSplit[2])));
                                }
                            }
                        }
                    }
                }
            }
            return WORMToc;
        }

        public List<string> GetFiles()
        {
            var paths = new List<string>();
            foreach (var entry in this.WORMToc.Values)
            {
                paths.Add(entry.Path);
            }
            return paths;
        }

        /// <summary>
        /// Unknown names throw KeyNotFoundException; Position is an absolute offset into the .DAT,
        /// and ReadBytes returns fewer bytes if the file ends early.
        /// </summary>
        public byte[] GetFile(string fileName)
        {
            WORMDirectoryEntry entry = WORMToc[fileName];
            var bytes = new byte[entry.Length];
            var datFile = TocName.Replace(".TOC", ".DAT");

            using (Stream answerFile = TitleContainer.OpenStream(datFile))
            {
                using (BinaryReader reader2 = new BinaryReader(answerFile))
                {
                    answerFile.Position = entry.Position;
                    bytes = reader2.ReadBytes((int)entry.Length);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Position and Length are byte counts in the .DAT; Length is cast to int when read.
        /// </summary>
        public class WORMDirectoryEntry
        {
            public string Path;
            public long Position;
            public long Length;

            public WORMDirectoryEntry(string path, long position, long length)
            {
                this.Path = path;
                this.Position = position;
                this.Length = length;
            }
        }

        /// <summary>
        /// Same read as GetFile, wrapped in a MemoryStream at position 0.
        /// </summary>
        public Stream GetFileStream(string fileName)
        {
            WORMDirectoryEntry entry = WORMToc[fileName];
            var bytes = new byte[entry.Length];
            var datFile = TocName.Replace(".TOC", ".DAT");

            using (Stream answerFile = TitleContainer.OpenStream(datFile))
            {
                using (BinaryReader reader2 = new BinaryReader(answerFile))
                {
                    answerFile.Position = entry.Position;
                    bytes = reader2.ReadBytes((int)entry.Length);
                }
            }
            Stream outStream = new MemoryStream(bytes);
            outStream.Position = 0;
            return outStream;
        }
    }
}
