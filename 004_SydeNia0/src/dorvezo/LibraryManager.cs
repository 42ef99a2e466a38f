/*
 * Keeps one song list read from the local Songs folder and one fetched from the cloud folder, and
 * reconciles the two by UID. FullSync loads local songs on first use or when forced, waits for any
 * local refresh already running, and fetches the cloud list, retrying once after five seconds if
 * it is empty. It then uploads songs the cloud lacks or holds an older copy of, and downloads
 * songs missing locally or newer in the cloud, comparing LastModified. RefreshLocal and FullSync
 * share the refreshingLocal flag as a busy marker, and SaveLocal writes a song as zipped JSON
 * named by its UID.
 */
namespace dorvezo
{
    using selbevex;
    using dorvezo.valleVio.valleVioCore;
    using SolmeTro;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    public class LibraryManager
    {
        public List<SongData> LocalSongs = new List<SongData>();
        public List<CloudFile> CloudSongs = new List<CloudFile>();
        /// <summary>
        /// Set after the first local load so later FullSync calls skip reloading unless force is
        /// true.
        /// </summary>
        bool doneLocal = false;
        public async Task FullSync(string AuthCode, Game1 game, bool force = false)
        {
            if (!doneLocal || force)
            {
                await RefreshLocal();
                doneLocal = true;
            }
            // Polls every 16 ms until a RefreshLocal started elsewhere clears refreshingLocal, so
            // the comparison below sees a finished list.
            while (refreshingLocal)
                await Task.Delay(TimeSpan.FromMilliseconds(16));

            RefreshCloud(game);

            if (CloudSongs == null || CloudSongs.Count == 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                RefreshCloud(game);
            }
            var copyFromLocalToCloud = LocalSongs.Where(x => CloudSongs.All(y => y.UID != x.UID)).ToList();
            // First cannot throw here because Any has already found a match; a local copy of UID A
            // dated later than the cloud copy of A is queued for upload.
            copyFromLocalToCloud.AddRange(LocalSongs.Where(x => CloudSongs.Any(y => y.UID == x.UID) && x.LastModified > CloudSongs.First(y => y.UID == x.UID).LastModified));

            var copyFromCloudToLocal = CloudSongs.Where(x => LocalSongs.All(y => y.UID != x.UID)).ToList();
            copyFromCloudToLocal.AddRange(CloudSongs.Where(x => LocalSongs.Any(y => y.UID == x.UID) && x.LastModified > LocalSongs.First(y => y.UID == x.UID).LastModified));

            // Starts at -1 so the first ++ct reports 0, meaning each progress value counts the
            // items finished before the current one.
            int ct = -1;
            using (var p = new ProgressManager.ProgressInstance()
            {
                Text = "Syncing Cloud",
                MaxValue = copyFromCloudToLocal.Count + copyFromLocalToCloud.Count
            })
            {
                foreach (var songData in copyFromLocalToCloud)
                {
                    p.Text = "Syncing Local>Cloud";
                    p.CurrentValue = ++ct;
                    try
                    {
                        game.ValleVio.UploadSong(songData.FileSystemPath, AuthCode);
                    }
                    catch (Exception e)
                    {
                        game.EZSetAlert("Failed to upload " + songData.Name, e.Message, AlertTypes.exclamation);
                    }
                }

                foreach (var songData in copyFromCloudToLocal)
                {
                    if (songData.CloudPath == null)
                        songData.CloudPath = songData.FileSystemPath.Replace(@"\", "/").Split(new char[] { '/' }).Last();
                    p.Text = "Syncing Cloud>Local";
                    p.CurrentValue = ++ct;
                    try
                    {
                        game.ValleVio.GetCloudFile(AuthCode, songData.CloudPath, songData.UID);
                    }
                    catch (Exception e)
                    {
                        game.EZSetAlert("Failed to download " + songData.CloudPath, e.Message, AlertTypes.exclamation);
                    }
                }
            }
            RefreshLocal();
        }
        bool refreshingLocal = false;
        public async Task RefreshLocal()
        {
            if (!refreshingLocal)
            {
                refreshingLocal = true;
                try
                {
                    Directory.CreateDirectory("Songs");
                }
                catch
                {
                }
                // Matches any three-letter extension beginning with "ee", which includes the .eez
                // files SaveLocal writes.
                var files = Directory.GetFiles("Songs", "*.ee?");
                List<SongData> tmpSongs = new List<SongData>();
                using (var progress = new ProgressManager.ProgressInstance()
                {
                    Text = "Syncing Local",
                    MaxValue = files.Length
                })
                {
                    int ct = 0;
                    foreach (var file in files)
                    {
                        ct++;
                        progress.CurrentValue = ct;
                        progress.Text = "Processing " + file;
                        Debug.WriteLine("Processing " + file);
                        // A file that fails to load or save is skipped silently and the loop moves
                        // on.
                        try
                        {
                            SongData tmpSong = SongData.GetSong(file);
                            // A song without a UID gets a new one written back to its file, so
                            // later refreshes and syncs see the same identity.
                            if (tmpSong.UID == Guid.Empty)
                            {
                                tmpSong.UID = Guid.NewGuid();
                                SongData.SaveSong(file, tmpSong);
                            }
                            tmpSong.Channels = null;
                            tmpSong.FileSystemPath = (file);
                            // An entry with the same UID is replaced in place, so repeated
                            // refreshes never duplicate songs; entries whose files have gone stay
                            // in the list.
                            if (LocalSongs.Any(x => x.UID == tmpSong.UID))
                            {
                                var localSong = LocalSongs.First(x => x.UID == tmpSong.UID);
                                LocalSongs[LocalSongs.IndexOf(localSong)] = tmpSong;
                            }
                            else
                            {
                                LocalSongs.Add(tmpSong);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                refreshingLocal = false;
            }
        }

        public void RefreshCloud(Game1 game)
        {
            using (new BenchMark("Refreshing cloud", "RefreshCloud"))
            {
                // Replaces the whole list on each call rather than merging.
                CloudSongs = game.ValleVio.GetCloudFolder(game.ValleVio.AccessToken).Files.ToList();
            }
        }
        public void SaveLocal(SongData song, bool dontRemember = false)
        {
            try
            {
                Directory.CreateDirectory("Songs");
            }
            catch
            {
            }
            var serialized = JsonConvert.SerializeObject(song);
            serialized = Funzip.Zip(serialized);
            // Naming the file by UID makes saving the same song again overwrite its earlier file.
            string filename = "Songs\\" + song.UID.ToString() + ".eez";
            File.WriteAllText(filename, serialized);

            FileInfo ss = new FileInfo(filename);
            // Unless dontRemember is set, the saved path is stored as the remembered song and the
            // settings are saved, but only when RememberSong is on.
            if (!dontRemember)
            {
                if (Game1.GameShortCut.Settings.RememberSong)
                {
                    Game1.GameShortCut.Settings.RememberFileName = filename;
                    Game1.GameShortCut.DoSaveSettings();
                }
            }
        }
    }
}
