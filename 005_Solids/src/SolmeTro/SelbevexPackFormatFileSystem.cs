/*
 * Reads pack files whose first 8 bytes give the length of a JSON table of contents, followed by
 * the packed file data. It also lets callers treat paths that run through a ".toc" segment like
 * ordinary disk paths. SelbevexPackFormat parses the header once in its constructor and builds
 * lookup names and a directory list. After that it reopens the pack on each read and seeks to one
 * entry. SelbevexPackFormatFileSystem splits an incoming path into the pack file and the path
 * inside it, then takes the pack from a static cache keyed by the lowercased pack path. When no
 * segment ends in ".toc", it falls back to the regular file system.
 */
using Newtonsoft.Json;
using selbevex;
using selbevex.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolmeTro
{
    public class SelbevexPackFormat
    {
        public string TocPath;

        /// <summary>
        /// Byte offset where entry data begins, equal to 8 plus the header length; each
        /// TocEntry.Position is relative to it, so an entry at Position 0 is read from file offset
        /// ReadOffset.
        /// </summary>
        public int ReadOffset = 0;

        public List<TocEntry> TocEntries;
        private byte[] tocData;

        /// <summary>
        /// Every directory prefix seen in the entries, joined with backslashes, without a leading
        /// slash and in original case, e.g. "\Sounds\Drums\Snare.wav" adds "Sounds" and
        /// "Sounds\Drums"; duplicates are skipped by exact, case-sensitive comparison.
        /// </summary>
        public List<string> Directories = new List<string>();

        public SelbevexPackFormat(string path)
        {
            TocPath = path;
            var fixedPath = PathHelper.FixPath(path);
            TocPath = fixedPath;
            using (FileStream fileStream = new FileStream(PathHelper.FixPath(fixedPath), FileMode.Open, FileAccess.Read))
            {
                //read the first 8 bytes
                byte[] headerLengthBytes = new byte[8];
                fileStream.Read(headerLengthBytes, 0, 8);

                //interpret them as an integer64
                Int64 headLength = BitConverter.ToInt64(headerLengthBytes, 0);

                //read the ensuing bytes into a byte array, with a size of the header length
                byte[] headerValue = new byte[headLength];
                // The length prefix is decoded by BitConverter in the machine's byte order, and
                // the JSON bytes that follow are decoded by StreamReader, which defaults to UTF-8.
                fileStream.Read(headerValue, 0, (int)headLength);

                //translate those bytes as a json string, can be deserialized
                using (MemoryStream json = new MemoryStream(headerValue))
                {
                    using (StreamReader jsonStream = new StreamReader(json))
                    {
                        string toc = jsonStream.ReadToEnd();
                        TocEntries = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TocEntry>>(toc);
                    }
                }

                //set the read offset (where the actual binary data starts)
                ReadOffset = (int)fileStream.Position;
                // Once the header is consumed the stream sits at 8 plus headLength, which became
                // ReadOffset; each entry then gets its SimpleName, overwriting any JSON value,
                // e.g. "\Sounds\Kick.WAV" becomes "sounds/kick.wav".
                foreach (var item in TocEntries)
                {
                    //create a more readable name for referencing the pack file
                    string simplename = item.FullPath.Replace("\\", "/").ToLower();
                    if (simplename.StartsWith("/"))
                    {
                        simplename = simplename.Substring(1);
                    }
                    item.SimpleName = simplename;

                    //split the directory names out as well
                    string path2 = GetPathFromFullPath(item.FullPath);

                    //remove any trailing slashes
                    if (path2.EndsWith("\\"))
                        path2 = path2.Substring(0, path2.Length - 1);

                    //split the paths
                    string[] paths = path2.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                    //go through all the paths and make sure they're all accounted for
                    for (int i = 0; i < paths.Length; i++)
                    {
                        // Rebuilds each prefix of the directory path: parts [Sounds, Drums] yield
                        // "Sounds" and then "Sounds\Drums".
                        string pathUpcoming = "";
                        for (int j = 0; j <= i; j++)
                        {
                            pathUpcoming += paths[j];
                            if (j < i)
                                pathUpcoming += "\\";

                        }
                        if (Directories.All(x => x != pathUpcoming))
                            Directories.Add(pathUpcoming);
                    }
                }
            }
        }

        /// <summary>
        /// Compares each entry's directory part with the argument wrapped in backslashes, ignoring
        /// case, so "sounds" matches "\Sounds\Kick.wav" but not files in subfolders or entries
        /// whose FullPath lacks a leading separator.
        /// </summary>
        public List<string> GetFiles(string path)
        {
            return TocEntries.Where(x => GetPathFromFullPath(x.FullPath).ToLower() == FixPath(path).ToLower()).Select(x => x.FullPath).ToList();
        }

        /// <summary>
        /// Reduces the argument the same way SimpleName was built: "/Data\Cfg.json" loses its
        /// leading slash, gains one backslash from FixFile, then becomes "data/cfg.json"; a missing
        /// entry is logged and raises FileNotFoundException.
        /// </summary>
        public TocEntry GetEntry(string path)
        {
            if (path.StartsWith("\\"))
                path = path.Substring(1);
            if (path.StartsWith("/"))
                path = path.Substring(1);
            var fixedPath= FixFile(path).ToLower().Replace("\\", "/");
            if (fixedPath.StartsWith("/"))
                fixedPath = fixedPath.Substring(1);
            var entry = TocEntries.FirstOrDefault(x => x.SimpleName== fixedPath);
            
            if (entry == null)
            {
                Debug.WriteLine($"{path}({FixFile(path).ToLower().Replace("\\", "/")}) not found in {TocPath} epf file");
                throw new FileNotFoundException($"{path}({FixFile(path).ToLower().Replace("\\", "/")}) not found in {TocPath} epf file");

            }
            return entry;
        }

        /// <summary>
        /// Returns everything before the last segment with slashes turned into backslashes, e.g.
        /// "a/b/c.txt" gives "a\b\"; a name with no separator gives an empty string.
        /// </summary>
        public static string GetPathFromFullPath(string fullpath)
        {
            var filename = fullpath.Replace("/", "\\").Split('\\').Last();
            var path = fullpath.Substring(0, fullpath.Length - filename.Length).Replace("/", "\\");
            return path;
        }

        /// <summary>
        /// Adds a leading and a trailing backslash only where absent, e.g. "x" becomes "\x\";
        /// FixFile below adds only the leading one.
        /// </summary>
        public static string FixPath(string path)
        {
            if (!path.StartsWith("\\"))
                path = "\\" + path;
            if (!path.EndsWith("\\"))
                path += "\\";
            return path;
        }
        public static string FixFile(string path)
        {
            if (!path.StartsWith("\\"))
                path = "\\" + path;
            return path;

        }

        /// <summary>
        /// Retries every 20 ms while opening fails with an IOException other than a missing file or
        /// directory, which propagate, and keeps trying until the open succeeds.
        /// </summary>
        public Stream GetTocStream()
        {
            FileStream fs = null;
            while (fs == null)
            {
                try
                {
                    fs = new FileStream(TocPath, FileMode.Open, FileAccess.Read);
                }
                catch (IOException ex) when (!(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
                {
                    System.Threading.Thread.Sleep(0);
                    System.Threading.Thread.Sleep(20);
                }
            }
            return fs;
        }

        public byte[] GetBytesForFile(string path)
        {
            var entry = GetEntry(path);
            var fixedPath = PathHelper.FixPath(TocPath);
            if (fixedPath.StartsWith("/"))
            {
                fixedPath = fixedPath.Substring(1);
            }
            using (var fileStream = GetTocStream())
            {
                    var buffer = new byte[entry.Length];

                    // Entry data sits Position bytes past ReadOffset, and Length bytes are read
                    // into the buffer.
                    if (fileStream.CanSeek)
                    {
                        fileStream.Seek(entry.Position + this.ReadOffset, SeekOrigin.Begin);
                    }
                    else
                    {
                        var dummyRead = entry.Position;
                        var dummyBuffer = new byte[dummyRead];
                        fileStream.Read(dummyBuffer, 0, (int)dummyRead);
                        dummyBuffer = null;
                    }
                    fileStream.Read(buffer, 0, buffer.Length);
                    return buffer;
                
            }
        }

        /// <summary>
        /// Decodes with StreamReader defaults, so UTF-8 unless a byte order mark says otherwise;
        /// GetJsonFromFile parses that text with Newtonsoft.Json.
        /// </summary>
        public string GetStringFromFile(string path)
        {
            using (var stream = new MemoryStream(this.GetBytesForFile(path)))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        public T GetJsonFromFile<T>(string path)
        {
            var fileText = this.GetStringFromFile(path);
            return (T)JsonConvert.DeserializeObject(fileText, typeof(T));
        }
        private MemoryStream androidMemoryStream = new MemoryStream();


        /// <summary>
        /// One header record; Position and Length locate its bytes relative to ReadOffset, and
        /// SimpleName is the lowercase, forward-slash key that GetEntry and FileExists match
        /// against.
        /// </summary>
        public class TocEntry
        {
            public string FullPath { get; set; }
            public long Position { get; set; }
            public int Length { get; set; }
            public string SimpleName { get; set; }
        }
    }
    /// <summary>
    /// Routes paths to disk or into a pack, e.g. "C:\game\data.toc\Sounds\Kick.wav" reads entry
    /// "\Sounds\Kick.wav" from pack "C:\game\data.toc".
    /// </summary>
    public class SelbevexPackFormatFileSystem
    {
        private static readonly string packExtension = ".toc";
        static Dictionary<string, SelbevexPackFormat> cachedPacks = new Dictionary<string, SelbevexPackFormat>();
        /// <summary>
        /// Rebuilds the path up to the first segment ending in ".toc" (case-insensitive), or
        /// returns null when none does. Empty leading segments are skipped, then a leading "\\" or
        /// "/" is restored, so "\\srv\share\p.toc\x" gives "\\srv\share\p.toc".
        /// </summary>
        public static string GetPackFileName(string fullPath)
        {
            var split = fullPath.Replace("/", "\\").Split('\\');
            if (split.Any(y => y.ToLower().EndsWith(packExtension)))
            {
                var found = split.First(y => y.ToLower().EndsWith(packExtension));
                var path = "";
                foreach (var item in split)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        path = item;
                    }
                    else
                    {
                        path += "\\" + item;
                    }
                    if (item == found)
                    {
                        if (fullPath.StartsWith(@"\\"))
                            path = @"\\" + path;
                        if (fullPath.StartsWith(@"/"))
                            path = @"/" + path;
                        return path;
                    }
                }
                return null;
            }
            else
                return null;
        }
        /// <summary>
        /// Returns what follows the pack segment with a leading backslash, e.g. "\Sounds\Kick.wav";
        /// doubled backslashes are collapsed first, and a path ending at the pack gives an empty
        /// string.
        /// </summary>
        private static string GetPacklessFileName(string fullPath)
        {
            var split = fullPath.Replace("/", "\\").Replace("\\\\", "\\").Split('\\');
            if (split.Any(y => y.ToLower().EndsWith(packExtension)))
            {
                var found = split.First(y => y.ToLower().EndsWith(packExtension));
                var path = "";
                bool start = false;
                foreach (var item in split)
                {
                    if (start)
                    {
                        path += "\\" + item;
                    }
                    if (item == found)
                    {
                        start = true;
                    }
                }
                return path;
            }
            else
                return null;
        }

        /// <summary>
        /// For a pack path, keeps Directories entries that extend the inner path (without its
        /// leading backslash, case-sensitive) and whose extra part, after the helper's FixPath,
        /// splits on '/' into exactly one piece.
        /// </summary>
        public static List<string> GetFolders(string fullPath)
        {
            var packName = GetPackFileName(fullPath.FixPath());
            if (packName == null)
                return Directory.GetDirectories(PathHelper.FixPath(fullPath)).ToList();
            else
            {
                var packless = GetPacklessFileName(fullPath);
                if (packless.Replace('/', '\\').StartsWith(@"\"))
                    packless = packless.Substring(1);
                var pack = GetPack(packName);
                var starts = pack.Directories.Where(x => x.StartsWith(packless) && x.Length > packless.Length).ToList();
                var prefix = new List<string>();
                
                var start = starts.Where(s => s.Substring(packless.Length).FixPath().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length == 1);
                return start.ToList();

            }

        }
        /// <summary>
        /// Both sides are lowercased with forward slashes and the folder gets a trailing slash, so
        /// "\Sounds" matches "\Sounds\Kick.wav" but not "\Sounds\Drums\Snare.wav", whose remainder
        /// still contains a slash.
        /// </summary>
        public static List<string> GetFiles(string fullPath)
        {
            string fp = fullPath.ToLower().Replace("\\", "/");
            var packName = GetPackFileName(fullPath);
            if (packName == null)
                return Directory.GetFiles(PathHelper.FixPath(fullPath)).ToList();
            else
            {
                var packless = GetPacklessFileName(fullPath);
                fp = packless.ToLower().Replace("\\", "/") + "/";
                var pack = GetPack(packName);
                return pack.TocEntries.Where(x => x.FullPath.ToLower().Replace("\\", "/").StartsWith(fp) && !(x.FullPath.Replace("\\", "/").Substring(fp.Length).Contains("/"))).Select(y => y.FullPath).ToList();
            }

        }
        /// <summary>
        /// The inner path is turned into SimpleName form, e.g. "\Sounds\Kick.wav" becomes
        /// "sounds/kick.wav".
        /// </summary>
        public static bool FileExists(string fullPath)
        {
            var packName = GetPackFileName(fullPath);
            if (packName == null)
                return File.Exists(PathHelper.FixPath(fullPath));
            else
            {
                var packless = GetPacklessFileName(fullPath);
                var pless = packless.ToLower().Replace("\\", "/");
                if (pless.StartsWith("/"))
                    pless = pless.Substring(1);
                var pack = GetPack(packName);
                return pack.TocEntries.Any(x => x.SimpleName == pless);
            }
        }

        public static Stream GetStream(string fullPath)
        {
            return new MemoryStream(GetBytes(fullPath));
        }

        public static byte[] GetBytes(string fullPath)
        {
            var toThrow = new Exception("too many attempts");
            var i = 0;
            while (i < 5)
            {
                // Pack reads go through GetEntry, so a missing entry raises FileNotFoundException.
                var packName = GetPackFileName(fullPath);
                if (packName == null)
                {
                    return File.ReadAllBytes(PathHelper.FixPath(fullPath));
                }
                else
                {
                    var packless = GetPacklessFileName(fullPath);
                    var pack = GetPack(packName);
                    return pack.GetBytesForFile(packless);
                }
            
            }
            throw toThrow;
        }
        public static string GetString(string fullPath)
        {
            var bytes = GetBytes(fullPath);
            using (var stream = new MemoryStream(bytes))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }

        }

        /// <summary>
        /// ReadLine ends lines at \n, \r or \r\n and drops the terminators.
        /// </summary>
        public static List<string> ReadAllLines(string fullPath)
        {
            List<string> toReturn = new List<string>();
            var bytes = GetBytes(fullPath);
            using (var stream = new MemoryStream(bytes))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    while (!reader.EndOfStream)
                    {
                        toReturn.Add(reader.ReadLine());
                    }
                    return toReturn;
                }
            }
        }

        public static T GetJson<T>(string fullPath)
        {
            var json = GetString(fullPath);
            return (T)JsonConvert.DeserializeObject(json, typeof(T));
        }

        /// <summary>
        /// Keeps one parsed pack per lowercased path, so the header is parsed only on first use and
        /// later changes to the pack's table are not seen; the constructor receives the
        /// original-case path.
        /// </summary>
        public static SelbevexPackFormat GetPack(string packPath)
        {
            if(!cachedPacks.ContainsKey(packPath.ToLower()))
            {
                cachedPacks.Add(packPath.ToLower(),new SelbevexPackFormat(packPath));
            }
            return cachedPacks[packPath.ToLower()]; 
        }
    }
}
