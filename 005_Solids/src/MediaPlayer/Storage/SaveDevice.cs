/*
 * Stores files in an isolated-storage area and keeps, in each directory, an XML index whose File
 * entries record a file's name, creation time, modification time and a free-text details string.
 * The Save overloads, AddFileToXML and CopyFile first create any missing directories along the
 * path through UpdateDirectory, which also appends each new directory's name to a list file in its
 * parent. They then write the data and call UpdateFileList to insert or refresh that file's entry.
 * The listing calls regenerate a missing index from the files on disk with RebuildDirectory, and
 * UpdateFileList does the same when an index cannot be parsed. Paths containing OldSongs lose that
 * segment and use an index whose name carries an extra "os" suffix. The IsReady flag gates most
 * operations, and many failures are reported through the two alert strings rather than by
 * exceptions.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

using System.Threading;
using System.Xml;
using System.Xml.Linq;
#endregion

namespace EZStorage
{
	public class SaveDevice
	{
		#region Variables

  
		/// <summary>
		/// Gate checked by most public operations. When it is false they set the alert strings and
		/// return false, null or nothing instead of touching storage.
		/// </summary>
		public bool IsReady = true;
		/// <summary>
		/// Nothing in this class assigns it, so the caller must set it before any storage call.
		/// </summary>
		public IsolatedStorageFile StorageFile;

		/// <summary>
		/// Name of the per-directory text file that UpdateDirectory appends subdirectory names to,
		/// one per line.
		/// </summary>
		private const string DirFile = "dirs.ezfsA";
		/// <summary>
		/// Name of the per-directory XML index with a Files root and one File element per stored
		/// file; the OldSongs index is this name plus "os".
		/// </summary>
		private const string FilesFile = "fil.ezfsA";


		/// <summary>
		/// Title and message pair set by DoError and by Save when storage is not ready; the get_
		/// and clear_ methods read and reset them.
		/// </summary>
		public string _EZAlert1;
		public string _EZAlert2;

		#endregion 

		#region Methods
		public class storageContainerEmulator
		{
			public storageContainerEmulator()
			{

			}
		}

		/// <summary>
		/// Logs the container name and always returns null.
		/// </summary>
		storageContainerEmulator OpenContainer(string containerName)
		{
			var result = (storageContainerEmulator)null;
			Debug.WriteLine("Opening container..." + containerName);
			return result;
		}
		
		/// <summary>
		/// Throws InvalidOperationException when IsReady is false.
		/// </summary>
		void VerifyIsReady()
		{
			if (!IsReady)
				throw new InvalidOperationException("Broke");
		}
		#endregion

		public string get_EZSA1()
		{
			return _EZAlert1;
		}
		public string get_EZSA2()
		{
			return _EZAlert2;
		}
		public void clear_EZSA1()
		{
			// Clearing sets an empty string, so callers should test for empty rather than null.
			_EZAlert1 = "";
		}
		public void clear_EZSA2()
		{
			_EZAlert2 = "";
		}

		/// <summary>
		/// Regenerates the XML index of one directory from the files actually on disk, carrying
		/// over dates and details from the old index where a matching name exists. It also sets the
		/// alert pair, so callers see a rebuild notice. With recursiveOnDirTree it repeats for each
		/// subdirectory name returned by storage.
		/// </summary>
		private void RebuildDirectory(string path,bool recursiveOnDirTree)
		{

			
			DoError("Rebuilding Cache", "Im in your file list, making stuff faster");
			Debug.WriteLine("Repairing Folder:" + path);
			// Only the directory part of path is used: a path with no backslash maps to the root,
			// e.g. "Songs\\a.EZ5" gives "Songs" but "a.EZ5" gives the root. The literal "OldSongs"
			// also selects the root.
			var tpath = path;
			if (!tpath.Contains("\\")) tpath = "\\";
			if (tpath == "") tpath = "\\";
			if (path == "OldSongs") tpath = "\\";
			var directoryPath = Path.GetDirectoryName(tpath);
			Debug.WriteLine("Actual Folder:" + tpath);
			// A directory that does not exist is left alone and no index is written.
			if (!string.IsNullOrEmpty(directoryPath) && !StorageFile.DirectoryExists(directoryPath))
				return;
			if (string.IsNullOrEmpty(directoryPath))
				directoryPath = string.Empty;
			var filesPath = Path.Combine(directoryPath, FilesFile);
			// "OldSongs" shares the root directory but keeps its own index, so the index name gets
			// the "os" suffix.
			if (path == "OldSongs") filesPath += "os";
			XDocument doc = null;
			if (StorageFile.FileExists(filesPath))
				using (var filesReader = StorageFile.OpenFile(filesPath, FileMode.Open))
				{
					// An unparsable old index is dropped, so every file is then listed with fresh
					// timestamps and empty details.
					try
					{
						doc = XDocument.Load(filesReader);
						var root = doc.Element("Files");
					}
					catch (Exception)
					{
						filesReader.Close();
						doc = null;
					}
				}

			XElement root1 = null;
			if (doc != null)
				root1 = doc.Element("Files");

			

			var returnRoot = new XElement("Files");
			// Builds the search pattern: "" becomes "\\" and then back to "" giving "*.EZ5";
			// "Songs" gives "Songs\\*.EZ5". OldSongs swaps the extension to "*.EZ4".
			var pattern = directoryPath;
			if (!pattern.EndsWith("\\"))
				pattern += "\\";
			if (pattern == "\\") pattern = "";
			pattern += "*.EZ5";
			if (path == "OldSongs") pattern = pattern.Replace("*.EZ5", "*.EZ4");
			Debug.WriteLine("PATTERN IS : " + pattern);
			foreach (var file in StorageFile.GetFileNames(pattern))
			{
				var filename = Path.GetFileName(file);
				Debug.WriteLine("found file:" + filename);
				if (string.IsNullOrEmpty(filename))
				{
					continue;
				}
				// Files with no old entry get the current UTC time for both dates and empty
				// details.
				var createDate = DateTime.UtcNow;
				var modifiedDate = DateTime.UtcNow;
				var Details = "";
				if (root1 != null)
				{
					var fileNodes =
						root1.Elements("File")
							.Where(element => filename == (string)element.Attribute("Name"));
					if (fileNodes.Any())
					{
						var fileNode = fileNodes.First();
						var atemp = fileNode.Attribute("DateCreated");
						// An unparsable stored date falls back to local DateTime.Now, not UTC.
						if (atemp != null)
							if (!DateTime.TryParse(atemp.Value, out createDate))
								createDate = DateTime.Now;
						var attemp = fileNode.Attribute("DateModified");
						if (attemp != null)
							if (!DateTime.TryParse(attemp.Value, out modifiedDate))
								modifiedDate = DateTime.Now;
						var dtemp = fileNode.Attribute("Details");
						if (dtemp != null)
						{
							var TheStr = dtemp.Value;
							if (!string.IsNullOrEmpty(TheStr))
							{
								Details = TheStr;
							}
						}

					}
				}
				// Every rebuilt entry carries all four attributes, even when Details is empty.
				returnRoot.Add(new XElement("File",
					new XAttribute("Name", filename),
					new XAttribute("DateCreated", createDate),
					new XAttribute("DateModified", modifiedDate),
					new XAttribute("Details", Details)
					));
				Debug.WriteLine("Adding " + filename + " to " + filesPath);
			}

			Debug.WriteLine("putting xml at:" + filesPath);
			// The new index replaces the old one entirely, so entries for files no longer on disk
			// disappear.
			using (var filesWriter = StorageFile.CreateFile(filesPath))
			{
				var xmlWriter = XmlWriter.Create(filesWriter, new XmlWriterSettings { OmitXmlDeclaration = true });
				doc = new XDocument(returnRoot);
				doc.Save(xmlWriter);

				Thread.Sleep(0);
				xmlWriter.Close();

			}
			var dirFolders = StorageFile.GetDirectoryNames(directoryPath);

			foreach (var dir in StorageFile.GetDirectoryNames(directoryPath))
			{
				var dirInfoPath = Path.Combine(directoryPath, DirFile);
				using (var dirInfoCreate = StorageFile.CreateFile(dirInfoPath))
				{
					using (var dirInfoWriter = new StreamWriter(dirInfoCreate))
					{
						var dirObj = new DirectoryInfo(dir);
						dirInfoWriter.WriteLine(dirObj.Name);

					}
				}
			}
			// Recursion uses the names GetDirectoryNames returned, collected before the list files
			// were written.
			if (recursiveOnDirTree)
			{
				foreach (var ff in dirFolders)
				{
					Debug.WriteLine("rb1");
					RebuildDirectory(ff, true);
				}


			}
		}


		/// <summary>
		/// Passing "" as details means an existing entry's details are overwritten with an empty
		/// string by UpdateFileList.
		/// </summary>
		public void Save(string fileName, FileAction saveAction)
		{ Save(fileName, saveAction, ""); }
		/// <summary>
		/// Creates each missing directory on the path, lets saveAction write into a fresh file
		/// stream and then records the file in its directory index. When storage is not ready it
		/// only sets the alert pair.
		/// </summary>
		public void Save(string fileName, FileAction saveAction, string Details)
		{
			Debug.WriteLine("save calling:" + fileName);
		    if (IsReady)
		    {
		        
		        var file = Path.GetFileName(fileName);
		        if (String.IsNullOrEmpty(file))
		        {
		            // A path ending in a separator has no file name part and is rejected.
		            throw new Exception("File name is empty");
		        }
                // Backslashes are turned into forward slashes before taking the directory, and the
                // later Split accepts both forms.
                var directory = Path.GetDirectoryName(fileName.Replace("\\", "/"));
		        string dirPath;
		        // An empty directory is turned into "\\" so the loop runs once as a root marker.
		        // UpdateDirectory maps that to "" and creates nothing.
		        if (directory != "")
		            dirPath = directory.Split('/', '\\')[0];
		        else
		            dirPath = "\\";
		        var dirRoot = "";
                Debug.WriteLine(dirPath+" ******");
		        // Walks one segment at a time. For "A\\B\\f.EZ5": UpdateDirectory("", "A"),
		        // dirRoot becomes "A", the remainder "/B" trims to "B", then UpdateDirectory("A",
		        // "B"), dirRoot becomes "A\\B", and the empty remainder ends the loop.
		        while (!String.IsNullOrEmpty(dirPath))
		        {
		            Debug.WriteLine("Updating Path:" + dirPath + "("+dirRoot+")");
                    UpdateDirectory(dirRoot, dirPath);
		            dirRoot = Path.Combine(dirRoot, dirPath);
		            if (directory != "")
		                dirPath = directory.Substring(dirRoot.Length).TrimStart('/', '\\').Split('/', '\\')[0];
		            if (dirPath == "\\") dirPath = "";
		        }

		        Debug.WriteLine("saving this filename" + fileName);


		        // write the file
		        using (var fileStream = StorageFile.CreateFile(fileName))
		        {
		            // The index is updated while the stream is still open; if saveAction throws,
		            // UpdateFileList is never reached.
		            saveAction.Invoke(fileStream);
		            UpdateFileList(fileName, Details);
		        }
		    }
		    else
		    {
		        _EZAlert1 = "Storage Failure";
		        _EZAlert2 = "Storage Removed.";
		    }

			Debug.WriteLine("save finished:" + fileName);
		}
	    /// <summary>
	    /// Stores the title and message into the alert pair for the caller to read.
	    /// </summary>
	    private void DoError(string s1, string s2)
	    {
	        _EZAlert1 = s1;
	        _EZAlert2 = s2;
	    }
	    /// <summary>
	    /// Registers a file in its directory index, creating directories as needed. Any exception
	    /// is swallowed and reported only as false.
	    /// </summary>
	    public bool AddFileToXML(string fileName,string details)
	    {
            if (!IsReady)
            {
                DoError("Storage Error", "Device not ready");
                return false;
            }
            Debug.WriteLine("load calling");
            
            try
            {
                DoUpdates(fileName, details);
                return true;
            }
            catch
            {
                return false;
            }
            
            
            
        }
	    /// <summary>
	    /// Same directory walk as Save, then records fileName with the given details through
	    /// UpdateFileList. It has no root marker case: a file at the root gives an empty first
	    /// segment and the loop does not run.
	    /// </summary>
	    private void DoUpdates(string fileName,string Details)
	    {
	        var directory = Path.GetDirectoryName(fileName.Replace("\\", "/"));
	        var dirPath = directory.Split('/', '\\')[0];
	        var dirRoot = "";
	        while (!String.IsNullOrEmpty(dirPath))
	        {
	            UpdateDirectory(dirRoot, dirPath);
	            dirRoot = Path.Combine(dirRoot, dirPath);
	            dirPath = directory.Substring(dirRoot.Length).TrimStart('/', '\\').Split('/', '\\')[0];
	            if (dirPath == "\\") dirPath = "";
	        }
	        using (var fileStream = StorageFile.CreateFile(fileName))
	        {
	            UpdateFileList(fileName,Details);
	        }
        }
	    /// <summary>
	    /// Reads the whole file as text and collapses each "&gt;&gt;" to "&gt;", e.g. "a&gt;&gt;b"
	    /// becomes "a&gt;b". The index readers parse this returned text, not the raw file.
	    /// </summary>
	    public string ReadTextFile(string Path)
	    {
	        var isoStream = StorageFile.OpenFile(Path, FileMode.Open);

	        var reader = new StreamReader(isoStream);
	        var ReturnStr = reader.ReadToEnd();
	        reader.Close();
	        isoStream.Close();
            return ReturnStr.Replace(">>", ">");
	    }
		/// <summary>
		/// Inserts or refreshes the index entry for one file. On an existing entry it sets
		/// DateModified to UTC now and replaces Details; on a new entry it adds all four
		/// attributes. It throws a general Exception when the directory or the file name is missing
		/// or the index lacks a Files root.
		/// </summary>
		private void UpdateFileList(string path,string Deets)
		{
            
		    var isOldSong = false;
		    // "OldSongs\\x.EZ4" becomes "x.EZ4", so the file is recorded in the root-level index
		    // with the "os" suffix.
		    if (path.Contains("OldSongs"))
		    {
		        isOldSong = true;
		        path = path.Replace("OldSongs\\", "");
		    }

		    var dirPath = Path.GetDirectoryName(path);
            
            Debug.WriteLine("dirpath:"+dirPath);
			if (!string.IsNullOrEmpty(dirPath) && !StorageFile.DirectoryExists(dirPath))
				throw new Exception("File system is fucked up!");
			if (string.IsNullOrEmpty(dirPath))
				dirPath = string.Empty;
		    var filesPath = Path.Combine(dirPath, FilesFile);
		    if (isOldSong)
		    {
		        filesPath += "os";
		    }
			var filename = Path.GetFileName(path);
            if (string.IsNullOrEmpty(filename))
            {
                throw new Exception("File system is fucked up!");
            }
			XDocument doc = null;
            Debug.WriteLine("filespath:" + filesPath);
            if (StorageFile.FileExists(filesPath))
				using (var filesReader = StorageFile.OpenFile(filesPath,
					FileMode.Open))
				{

				    Debug.WriteLine("XML LENGTH:" + filesReader.Length.ToString());
				    Debug.WriteLine("XML:" + filesReader.ToString());

                        // If the index cannot be parsed, it is deleted and rebuilt from disk. The
                        // call then repeats with the original path restored, so the retry finds a
                        // freshly written index to update.
                        try
                        {
                            doc = XDocument.Load(filesReader);
                            
                        }
                        catch (Exception)
                        {
                            filesReader.Close();
                            Debug.WriteLine("XML Error, Dummy created");
                            StorageFile.DeleteFile(filesPath);
				            Debug.WriteLine("rb2");
				            RebuildDirectory(isOldSong ? "OldSongs" : path,false);
				            UpdateFileList(isOldSong ? "OldSongs\\" + path : path,Deets);
                            return;
                        }
                    
					var root = doc.Element("Files");

					if (root != null)
					{
						// Matches any child element by exact, case-sensitive Name. Only the first
						// match is updated.
						var fileNodes =
							root.Elements()
								.Where(element => filename == (string)element.Attribute("Name"));
						if (fileNodes.Any())
						{
                            Debug.WriteLine("updating node");
							var attr = fileNodes.First().Attribute("DateModified");
							
							// DateCreated is left as it was; only DateModified and Details change.
							if (attr != null)
								attr.SetValue(DateTime.UtcNow);
							else
								fileNodes.First().Add(new XAttribute("DateModified", DateTime.UtcNow));

                            var attr2 = fileNodes.First().Attribute("Details");

                            if (attr2 != null)
                                attr2.SetValue(Deets);
                            else
                                fileNodes.First().Add(new XAttribute("Details", Deets));
                        }
						else
						{
                            Debug.WriteLine("inserting node");
                            root.Add(new XElement("File",
								new XAttribute("Name", filename),
								new XAttribute("DateCreated", DateTime.UtcNow),
								new XAttribute("DateModified", DateTime.UtcNow),
                                new XAttribute("Details",Deets)));
						}
					}
					else
					{
						// An index that parses but has no Files root is not repaired here.
						throw new Exception("File system is fucked up!");
					}
				}
			else
			{
				Debug.WriteLine("IT DOESNT EXIST!");

                // No index yet: start one holding just this file.
                doc = new XDocument(
					new XElement("Files",
						new XElement("File",
							new XAttribute("Name", filename),
							new XAttribute("DateCreated", DateTime.UtcNow),
							new XAttribute("DateModified", DateTime.UtcNow),
                            new XAttribute("Details", Deets
                                ))));
            }
			// The whole document is rewritten without an XML declaration, replacing the previous
			// index file.
			using (var filesStream = StorageFile.CreateFile(filesPath))
			using (var xmlWriter = XmlWriter.Create(filesStream,
				new XmlWriterSettings { OmitXmlDeclaration = true }))
				doc.Save(xmlWriter);
		}
		/// <summary>
		/// Creates the directory directly, without recording it in any list file. Any exception is
		/// reported only as false.
		/// </summary>
		public bool CreateDirectory(string fileName)
		{
			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				return false;
			}
			Debug.WriteLine("load calling");
	        try
	        {


	            StorageFile.CreateDirectory(fileName);
	            return true;


	        }
	        catch
	        {
	            return false;
	        }
            
        }




        /// <summary>
        /// Creates dirroot\\directory if it is missing and appends the new name to the list file in
        /// dirroot. A combined path of "\\" stands for the root and is skipped. Directories that
        /// already exist are not added to the list again.
        /// </summary>
        private void UpdateDirectory(string dirroot, string directory)
		{
			var directoryPath = Path.Combine(dirroot, directory);
		    if (directoryPath == "\\") directoryPath = "";
			if (directoryPath != "")
			if (!StorageFile.DirectoryExists(directoryPath))
			{
				StorageFile.CreateDirectory(directoryPath);
				// The name goes into the parent's list file: UpdateDirectory("A", "B") creates
				// "A\\B" and writes the line "B" to the list file inside "A".
				var dirInfoPath = Path.Combine(dirroot, DirFile);
				if (StorageFile.FileExists(dirInfoPath))
				{
					using (var dirInfoStream = StorageFile.OpenFile(dirInfoPath, FileMode.Append))
					{
						using (var dirInfoWriter = new StreamWriter(dirInfoStream))
						{
							dirInfoWriter.WriteLine(directory);
						}
					}
				}
				else
				{
					using (var dirInfoStream = StorageFile.CreateFile(dirInfoPath))
					{
						using (var dirInfoWriter = new StreamWriter(dirInfoStream))
						{
							dirInfoWriter.WriteLine(directory);
						}
					}
				}
			}
		}
		/// <summary>
		/// Opens the file and hands the stream to loadAction, closing it afterwards. It does not
		/// check IsReady. A missing file is only logged and loadAction is not called.
		/// </summary>
		public void Load(string fileName, FileAction loadAction)
		{
		    // Strips the OldSongs prefix in both escaped forms and a leading backslash, so
		    // "OldSongs\\x.EZ4" loads "x.EZ4" from the root.
		    fileName = fileName.Replace("OldSongs\\\\", "");
            fileName = fileName.Replace("OldSongs\\", "");
		    if (fileName.StartsWith("\\"))
		    {
		        fileName = fileName.Substring(1);
		    }

			
			if (StorageFile.FileExists(fileName))
				using (var fileStream = StorageFile.OpenFile(fileName, FileMode.Open))
				{
					loadAction.Invoke(fileStream);
				}
			else
			{
				Debug.WriteLine("File doesnt exists::!!!!::" + fileName);
			}
		}
        /// <summary>
        /// Returns the whole file copied into a new MemoryStream positioned at 0, so the caller can
        /// keep it after the storage stream is closed.
        /// </summary>
        public Stream LoadStream(string fileName)
        {
            var ms = new MemoryStream();

            if (!IsReady)
            {
                DoError("Storage Error", "Device not ready");
                return null;
            }
            using (var fileStream = StorageFile.OpenFile(fileName, FileMode.Open))
            {
                var br = new BinaryReader(fileStream);
                // The file length is cast to int, so the entire file is read into one array.
                var buf = br.ReadBytes((int)br.BaseStream.Length);
                br.Close();
                ms = new MemoryStream(buf);



                return ms;
            }


        }

        /// <summary>
        /// Copies a file byte for byte and gives the copy an index entry that carries the source's
        /// details, or empty details when the source has no entry.
        /// </summary>
        public void CopyFile(string Source, string Destination)
        {
         
            var details = "";
            // The details lookup happens before the readiness check, but GetFileInfo does its own
            // check and returns null when storage is not ready.
            var o = GetFileInfo(Source);
            if (o != null)
                details = o.Details;

            if (!IsReady)
        {
            DoError("Storage Error", "Device not ready");
            return;
        }

                var filedata = new byte[] { };
                using (var fileStream = StorageFile.OpenFile(Source, FileMode.Open))
                {
                    using (var br = new BinaryReader(fileStream))
                    {

                        filedata = br.ReadBytes((int)fileStream.Length);
                        br.Close();
                    }

                }

                // Create mode replaces any existing destination contents.
                using (var fileStream = StorageFile.OpenFile(Destination, FileMode.Create))
                {
                    using (var bw = new BinaryWriter(fileStream))
                    {
                        bw.Write(filedata);
                        bw.Close();
                    }

                }
                using (var thing = StorageFile.OpenFile(Destination, FileMode.Open))
                {
                    Debug.WriteLine(thing.Length);
                }
                // Records the destination in its directory index through the same path as
                // AddFileToXML.
                DoUpdates(Destination, details);

        }




        /// <summary>
        /// Looks up one file's entry in its directory index and returns it as a DirObject, or null
        /// when the directory, index or entry is missing.
        /// </summary>
        public DirObject GetFileInfo(string file)
        {
            if (!IsReady)
            {
                DoError("Storage Error", "Device not ready");
                return null;

            }

            var dirpath = Path.GetDirectoryName(file);
            var filename = Path.GetFileName(file);
            // An empty directory name means the root, which always qualifies.
            if (dirpath == "" || StorageFile.DirectoryExists(dirpath))
            {
                var filesPath = Path.Combine(dirpath, FilesFile);



                if (StorageFile.FileExists(filesPath))
                {
                    // Parsed through ReadTextFile, so any ">>" is collapsed before parsing.
                    var docStr = ReadTextFile(filesPath);
                    var doc = XDocument.Parse(docStr);

                    var root = doc.Element("Files");
                    if (root != null)
                    {
                        // Name matching here ignores case, unlike UpdateFileList and Delete.
                        var q = root.Elements("File").
                            Where(element => element.Attribute("Name") != null).
                            Where(x => String.Equals(x.Attribute("Name").Value, filename, StringComparison.InvariantCultureIgnoreCase));
                        var qr = q.Any();

                        if (qr)
                        {
                            var fileNode = q.First();
                            var ret = new DirObject();
                            ret.Details = fileNode.Attribute("Details").Value;
                            ret.Filename = fileNode.Attribute("Name").Value;
                            // Dates are converted with the current culture.
                            ret.DateCreated = Convert.ToDateTime(fileNode.Attribute("DateCreated").Value);
                            ret.DateModified = Convert.ToDateTime(fileNode.Attribute("DateModified").Value);

                            return ret;



                        }

                    }
                }

            }
            return null;

        }
		public void Delete(string fileName)
		{
			Delete(fileName, true);
		}
		/// <summary>
		/// Deletes the file from storage, then removes every index entry with the same name. The
		/// index is rewritten only when something was removed.
		/// </summary>
		public void Delete(string fileName, bool updateXML)
		{

			Debug.WriteLine("Deleting File-------------------------------=-=-=-=-=-=-=-=-");

			if (!IsReady)
			{
				Debug.WriteLine("not ready");
				DoError("Storage Error", "Device not ready");
				return;
			}






			var filename = Path.GetFileName(fileName);
			var dirpath = Path.GetDirectoryName(fileName);


			// For "OldSongs\\x.EZ4": filename is "x.EZ4", dirpath stays "OldSongs" because it has
			// no trailing backslash, and fileName becomes "x.EZ4". The index used is then the root
			// one with the "os" suffix.
			var oldSong = false;
            if (fileName.Contains("OldSongs"))
            {
                oldSong = true;
                dirpath = dirpath.Replace("OldSongs\\", "");
                fileName = fileName.Replace("OldSongs\\", "");
            }

			Debug.WriteLine("filename:" + filename);
			Debug.WriteLine("dir:" + dirpath);
			if (string.IsNullOrEmpty(filename))
			{
				Debug.WriteLine("filename null or empty");

				return;
			}

			// The root is written as "/" so the existence check below passes. The leading slash is
			// stripped again from the index path.
			if (string.IsNullOrEmpty(dirpath))
				dirpath = "/";
			Debug.WriteLine("locking sd");
			Debug.WriteLine("delete calling:" + fileName);
			
			Debug.WriteLine("storage container opened");
		    

			// The file is removed before the index is read, so a failure later in this method
			// still leaves the file deleted.
			if (StorageFile.FileExists(fileName.Replace("OldSongs\\", "")))
			{
				Debug.WriteLine("deleting from container");
				StorageFile.DeleteFile(fileName.Replace("OldSongs\\", ""));

			}
			else
				Debug.WriteLine("file name doesnt exist:" + fileName);

			Debug.WriteLine("processing dir XML:" + dirpath);
			if (dirpath == "" || dirpath == "OldSongs" || dirpath == "/" || StorageFile.DirectoryExists(dirpath))
			{
				Debug.WriteLine("processing XML");

				var filesPath = Path.Combine(dirpath.Replace("OldSongs",""), FilesFile);

			    if (oldSong) filesPath += "os";
				if (filesPath.StartsWith("/"))
					filesPath = filesPath.Substring(1);
				Debug.WriteLine("Filelist:" + filesPath);
				if (StorageFile.FileExists(filesPath))
				{
					XDocument doc = null;
					var found = false;

					using (var filesReader = StorageFile.OpenFile(filesPath,
						FileMode.Open))
					{
						try
						{
							// An unparsable index only sets the alert pair; the entry stays listed
							// although the file is gone.
							doc = XDocument.Load(filesReader);
							Debug.WriteLine("XML LOADED:" + doc?.ToString());
						}
						catch (Exception)
						{
							DoError("Couldnt update", "Filesystem out of sync");
							return;
						}

						var root = doc.Element("Files");

						if (root != null)
						{
							// Exact, case-sensitive name match. All duplicates with that name are
							// removed together.
							var q =
								root.Elements("File")
									.Where(x => x.Attribute("Name") != null)
									.Where(x => x.Attribute("Name").Value == filename);
							var qr = q.Any();
							if (qr)
							{
								q.Remove();
								found = true;
								Debug.WriteLine("found file and removed it");
							}


						}
						else
						{
							Debug.WriteLine("root is null?");
						}
					}
					if (found)
					{
						using (var filesStream = StorageFile.CreateFile(filesPath))
						{
							using (var xmlWriter = XmlWriter.Create(filesStream,
								new XmlWriterSettings { OmitXmlDeclaration = true }))
								doc.Save(xmlWriter);
						}
					}
				}
			}

        }


		/// <summary>
		/// Passes through to storage, returning false with an alert when not ready.
		/// </summary>
		public bool FileExists(string fileName)
		{

			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				return false;
			}

            Debug.WriteLine("file exists calling for filename:" + fileName);
			var returnRoot = StorageFile.FileExists(fileName);
			
			return returnRoot;

		}
		public string BuildPath(string fileName)
		{

			// Returns the name unchanged; no directory prefix is added.
			return fileName;
		}

		public string[] GetFiles()
		{
			// With no pattern, lists the root of storage.
			return GetFiles(null);
		}
		public string[] GetFiles(string pattern)
		{
			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				return null;

			}
			return string.IsNullOrEmpty(pattern) ? StorageFile.GetFileNames() : StorageFile.GetFileNames(pattern);
		}
		/// <summary>
		/// Forces a non-recursive index rebuild for one folder when storage is ready.
		/// </summary>
		public void ExternalRebuild(string folder,string pattern)
		{
			Debug.WriteLine("Using pattern:" + pattern);

			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				return;

			}
			Debug.WriteLine("rb3");
			RebuildDirectory(folder,false);
		}
		/// <summary>
		/// Lists index entries whose extension equals pattern, ignoring case; pattern is an
		/// extension such as ".EZ5", not a wildcard. Results are folder-prefixed paths, newest
		/// first.
		/// </summary>
		public string[] GetFiles(string folder, string pattern)
		{

			Debug.WriteLine("Using pattern:" + pattern);
			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				return null;
			}
			foreach (var zs in StorageFile.GetFileNames(folder+"\\"))
			{
				Debug.WriteLine("***"+zs);
			}

			// "\\" stands for the root and is turned into "" so the index path is just the index
			// file name.
			if (folder == "\\" || StorageFile.DirectoryExists(folder))
			{
				if (folder == "\\") folder = "";
				var filesPath = Path.Combine(folder, FilesFile);
				// A missing index is rebuilt from disk before reading, so a folder with files but
				// no index still lists them.
				if (!StorageFile.FileExists(filesPath))
				{
					Debug.WriteLine("rb4");
					RebuildDirectory(folder,false);
					
				}

				if (StorageFile.FileExists(filesPath))
				{
					var docStr = ReadTextFile(filesPath);
					var doc = XDocument.Parse(docStr);
					var root = doc.Element("Files");
					if (root != null)
						return root.Elements("File").
							Where(element => element.Attribute("Name") != null).
							OrderByDescending(x =>
                            {
                                var s1 = x.Attribute("DateModified");
                                if (s1 != null)
                                {
                                    var TheDate = s1.Value;
                                    DateTime thedateresult;
                                    if (DateTime.TryParse(TheDate, out thedateresult))
                                        return thedateresult;
                                }
                                return DateTime.MinValue;
                            })
							.Select(element => Path.Combine(folder, element.Attribute("Name").Value)).
							Where(fn => String.Equals(Path.GetExtension(fn), pattern, StringComparison.InvariantCultureIgnoreCase)).ToArray();
				}


			}
			// An empty array, not null, when the folder or its index does not exist.
			return new List<string>().ToArray();
		}

	    /// <summary>
	    /// Lists storage directly with a wildcard pattern, bypassing the index. A null or empty
	    /// folder means the root. Any exception yields null instead of an array.
	    /// </summary>
	    public string[] GetFilesSimple(string folder, string pattern)
	    {
	        try
	        {
	            if (string.IsNullOrEmpty(folder))
	            {
	                return StorageFile.GetFileNames(pattern);
	            }

                return StorageFile.GetFileNames(folder+"\\"+pattern);
	        }
	        catch
	        {
	            return null;
	        }
	    }

		/// <summary>
		/// Same lookup, rebuild and newest-first ordering as GetFiles(folder, pattern), but it
		/// returns full DirObject entries instead of paths. It returns null when storage is not
		/// ready and an empty list when the folder or index is missing.
		/// </summary>
		public IEnumerable<DirObject> GetFilesExtended(string folder, string pattern)
		{

			Debug.WriteLine("Using pattern:" + pattern);
			Debug.WriteLine("Using Folder:" + folder);

			Debug.WriteLine("Using pattern:" + pattern);
			Debug.WriteLine("Using Folder:" + folder);
			var isOldSongs = false;
			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				return null;
			}
			if (folder == "\\" || StorageFile.DirectoryExists(folder))
			{
				if (folder == "\\") folder = "";
				var filesPath = Path.Combine(folder, FilesFile);
                if (isOldSongs) filesPath += "os";
                Debug.WriteLine("Using filepath:" + filesPath);
				if (!StorageFile.FileExists(filesPath))
				{
					Debug.WriteLine("rb5");
					RebuildDirectory(folder,false);

				}

				if (StorageFile.FileExists(filesPath))
				{
					var docStr = ReadTextFile(filesPath);
					Debug.WriteLine(docStr);
					// An empty index text is also treated as needing a rebuild, after which the
					// file is read again.
					if (string.IsNullOrEmpty(docStr))
					{
						Debug.WriteLine("rb6");
						RebuildDirectory(folder,false);
						docStr = ReadTextFile(filesPath);
					}


						var doc = XDocument.Parse(docStr);
						var root = doc.Element("Files");
						if (root != null)
							return root.Elements("File").
								Where(element => element.Attribute("Name") != null).
								OrderByDescending(x =>
                                {
                                    var s1 = x.Attribute("DateModified");
                                    if (s1 != null)
                                    {
                                        var TheDate = s1.Value;
                                        DateTime thedateresult;
                                        if (DateTime.TryParse(TheDate, out thedateresult))
                                            return thedateresult;
                                    }
                                    return DateTime.MinValue;
                                })
								.Select(element => new DirObject()
									{
										Filename = element.Attribute("Name").Value,
										DateCreated = DateTime.Parse(element.Attribute("DateCreated").Value),
										DateModified = DateTime.Parse(element.Attribute("DateModified").Value),
										Details = (element.Attribute("Details")??new XAttribute("Details","")).Value
									}).
								Where(
									fn => String.Equals(Path.GetExtension(fn.Filename), pattern, StringComparison.InvariantCultureIgnoreCase)).ToList();
				}



			}
			return new List<DirObject>();
		}

		/// <summary>
		/// Creates the directory chain, copies the stream into a new file and records it in the
		/// index.
		/// </summary>
		public void Save(string fileName, MemoryStream stream, string Details)
		{
			if (!IsReady)
			{
				DoError("Storage Error", "Device not ready");
				Debug.WriteLine("fn:"+fileName);
				return;
			}
            Debug.WriteLine("save calling:" + fileName);
            var file = Path.GetFileName(fileName);
			if (String.IsNullOrEmpty(file))
			{
				throw new Exception("File name is empty");
			}
			var directory = Path.GetDirectoryName(fileName.Replace("\\", "/"));
			var dirPath = directory.Split('/', '\\')[0];
			var dirRoot = "";
			while (!String.IsNullOrEmpty(dirPath))
			{
				UpdateDirectory(dirRoot, dirPath);
				dirRoot = Path.Combine(dirRoot, dirPath);
				dirPath = directory.Substring(dirRoot.Length).TrimStart('/', '\\').Split('/', '\\')[0];
				if (dirPath == "\\") dirPath = "";
			}
			using (var fileStream = StorageFile.CreateFile(fileName))
			{
				var bytes = new byte[4096];
				int count;
				// Copies in 4096-byte chunks from the stream's current position, so a stream left
				// at its end writes an empty file.
				while ((count = stream.Read(bytes, 0, bytes.Length)) > 0)
					fileStream.Write(bytes, 0, count);
				// The caller's stream is closed here and cannot be reused afterwards.
				stream.Close();
			    UpdateFileList(fileName, Details);
			}
		}

        /// <summary>
        /// Same directory walk and index update as the stream overload, writing the entire buffer
        /// in one call.
        /// </summary>
        public void Save(string fileName, byte[] buffer, string Details)
        {
            if (!IsReady)
            {
                DoError("Storage Error", "Device not ready");
                Debug.WriteLine("fn:" + fileName);
                return;
            }
            Debug.WriteLine("save calling:" + fileName);
            var file = Path.GetFileName(fileName);
            if (String.IsNullOrEmpty(file))
            {
                throw new Exception("File name is empty");
            }
            var directory = Path.GetDirectoryName(fileName.Replace("\\", "/"));
            var dirPath = directory.Split('/', '\\')[0];
            var dirRoot = "";
            while (!String.IsNullOrEmpty(dirPath))
            {
                UpdateDirectory(dirRoot, dirPath);
                dirRoot = Path.Combine(dirRoot, dirPath);
                dirPath = directory.Substring(dirRoot.Length).TrimStart('/', '\\').Split('/', '\\')[0];
                if (dirPath == "\\") dirPath = "";
            }
            using (var fileStream = StorageFile.CreateFile(fileName))
            {
                fileStream.Write(buffer, 0, buffer.Length);
                UpdateFileList(fileName, Details);
            }
        }
    


    }
}
