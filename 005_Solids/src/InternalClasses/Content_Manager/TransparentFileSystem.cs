/*
 * Builds an in-memory folder tree from a flat list of backslash-separated content paths, so
 * callers can browse folders and list files by name suffix. The outer constructor strips a leading
 * "C\" from each path and records each parent-folder prefix, plus each ".TOC" path, in static
 * lists. It then builds the root folder, whose constructor reads those lists and recursively
 * creates one child per distinct first path segment below it. A child whose path ends in ".TOC" is
 * filled from a TOC listing instead of the content list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;

namespace selbevex
{
    public class TransparentFileSystem
    {
        /// <summary>
        /// Static, so every instance and every TFSFolder constructor reads the same list.
        /// </summary>
        static List<string> ContentFiles;
        /// <summary>
        /// Holds folder prefixes with a trailing backslash ("" for top-level files) and full ".TOC"
        /// paths; nothing here clears it, so a later instance adds to earlier entries.
        /// </summary>
        static List<string> AllFolders = new List<string>();
        static IsolatedStorageFile ISST;
        public TFSFolder RootFolder;
        public TransparentFileSystem(List<string> contentFiles, IsolatedStorageFile istorage)
        {
            ContentFiles = contentFiles;
            ISST = istorage;
            foreach (var c in contentFiles)
            {
                string c2 = c;
                if (c2.StartsWith("C\\"))
                {
                    c2 = c2.Substring(2);
                }
                string[] cc = c2.Split("\\".ToCharArray());
                // Example: "Models\Ships\a.x" splits into three parts ending in "a.x", so s is
                // "Models\Ships\"; a top-level "a.x" gives "".
                string s = c2.Substring(0, c2.Length - cc[cc.Length - 1].Length);
                if (!AllFolders.Contains(s)) AllFolders.Add(s);
                // ".TOC" files are recorded as folders so the tree expands them through the TOC
                // constructor.
                if (!AllFolders.Contains(c2))
                    if (c2.EndsWith(".TOC")) AllFolders.Add(c2);
            }

            // Must come after the loop, because the TFSFolder constructor reads ContentFiles and
            // AllFolders.
            RootFolder = new TFSFolder("");
        }
        public class TFSFolder
        {
            public string Path = "";
            public Dictionary<string, TFSFolder> Folders = new Dictionary<string, TFSFolder>();
            public Dictionary<string, TFSFile> Files = new Dictionary<string, TFSFile>();
            /// <summary>
            /// Matches by suffix, not wildcard; keys are names relative to this folder.
            /// </summary>
            public List<string> Directory(string pat)
            {
                List<string> dir_result = new List<string>();
                if (pat == "")
                {
                    foreach (string path in Files.Keys)
                    {
                        dir_result.Add(path);
                    }
                }
                else
                {
                    foreach (string path in Files.Keys)
                    {
                        if (path.EndsWith(pat))
                            dir_result.Add(path);
                    }
                }
                return dir_result;
            }
            public List<TFSFile> DirectoryFiles(string pat)
            {
                List<TFSFile> dir_result = new List<TFSFile>();
                foreach (string path in Files.Keys)
                {
                    if (path.EndsWith(pat))
                        dir_result.Add(Files[path]);
                }
                return dir_result;
            }
            /// <summary>
            /// The bool only selects this overload. Files are keyed by bare name, but each TFSFile
            /// stores the full path and this folder's path as sourceZip.
            /// </summary>
            public TFSFolder(string path, bool fromZip)
            {
                Path = path;
                TOCSystem.ContentTOC cToc = new TOCSystem.ContentTOC("C\\" + path);
                foreach (string c in cToc.GetFiles())
                {
                    if (!c.Contains("preinstall"))
                    {
                        Files.Add(c, new TFSFile(path + "\\" + c, Path));
                    }
                }
            }
            public TFSFolder(string path)
            {
                Path = path;
                foreach (string col in ContentFiles)
                {
                    string c = col;
                    if (c.StartsWith("C\\")) c = c.Substring(2);
                    // Requiring the trailing backslash keeps folder "Models" from claiming
                    // "Models2\x".
                    if (Path == "" || c.StartsWith(Path + "\\"))
                    {
                        if (Path != "")
                        {
                            c = c.Substring(Path.Length + 1);
                        }
                        // Only direct children become files here; deeper files belong to
                        // subfolders, and ".TOC" entries become folders instead.
                        if (!c.Contains("\\"))
                        {
                            if (!c.EndsWith(".TOC"))
                            {
                                // Dictionary.Add throws if two content paths reduce to the same
                                // name.
                                Files.Add(c, new TFSFile(c));
                            }
                        }
                    }
                }

                foreach (string coll in AllFolders)
                {
                    string c = coll;
                    if (c.EndsWith("\\")) c = c.Substring(0, c.Length - 1);
                    if (Path == "" || c.StartsWith(Path + "\\"))
                    {
                        string subFolder = c;
                        if (c.Length > Path.Length + 1) subFolder = c.Substring(Path.Length + 1);
                        // For the root, the previous line would cut off the first character, so
                        // the full path is restored.
                        if (Path == "") subFolder = c;


                        if (subFolder.EndsWith("\\")) subFolder = subFolder.Substring(0, subFolder.Length - 1);
                        // Keeps the first segment: inside "Models", the entry "Models\Ships\Parts"
                        // yields "Ships".
                        if (subFolder.Contains("\\")) subFolder = subFolder.Substring(0, subFolder.IndexOf('\\'));

                        if (subFolder != "")
                        {
                            if (!subFolder.Contains("\\"))
                            {
                                // Several entries share a first segment; only the first creates
                                // the child folder.
                                if (!Folders.ContainsKey(subFolder))
                                {
                                    string pathFolder = subFolder;
                                    if (path != "")
                                        pathFolder = path + "\\" + subFolder;
                                    // Example: "Models\b.TOC" becomes a TOC-backed folder listing
                                    // that TOC's files.
                                    if (pathFolder.EndsWith(".TOC"))
                                    {

                                        Folders.Add(subFolder, new TFSFolder(pathFolder, true));
                                    }
                                    else
                                    {
                                        Folders.Add(subFolder, new TFSFolder(pathFolder));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public class TFSFile
        {
            public string sourceZip;
            public string FileName = "";
            public TFSFile(string filename)
            {
                FileName = filename;
            }
            public TFSFile(string filename, string sourcezip)
            {
                FileName = filename;
                sourceZip = sourcezip;
            }
            public MemoryStream GetStream()
            {
                MemoryStream result = new MemoryStream();
                return result;
            }
        }
    }
}
