using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using selbevex.Helpers;
using Newtonsoft.Json;
using selbevex.valleVio;

namespace selbevex
{
    public class LibraryManager
    {
        public List<SongData> LocalSongs = new List<SongData>();
        public List<valleVioCore.CloudFile> CloudSongs = new List<valleVioCore.CloudFile>();

        private bool doneLocal = false;

        public async Task FullSync(string AuthCode, SelbevexCoreGame game, bool force = false) {
            
            if (!doneLocal || force) await RefreshLocal();
            doneLocal = true;

            while (refreshingLocal) await Task.Delay(TimeSpan.FromMilliseconds(16));

            RefreshCloud(game);
            if (CloudSongs == null || CloudSongs.Count == 0) {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                RefreshCloud(game);
            }

            var copyFromLocalToCloud = LocalSongs.Where(x => CloudSongs.All(y => y.UID != x.UID)).ToList();
            copyFromLocalToCloud.AddRange(LocalSongs.Where(x=> CloudSongs.Any(y=>y.UID == x.UID) && x.LastModified > CloudSongs.First(y=>y.UID == x.UID).LastModified));
            copyFromLocalToCloud.AddRange(LocalSongs.Where(x => x.Folder == "trashcan" && !x.HasSyncToCloud && copyFromLocalToCloud.All(y=>y.UID != x.UID)));
            var copyFromCloudToLocal = CloudSongs.Where(x => LocalSongs.All(y => y.UID != x.UID)).ToList();
            copyFromCloudToLocal.AddRange(CloudSongs.Where(x => LocalSongs.Any(y => y.UID == x.UID) && x.LastModified > LocalSongs.First(y => y.UID == x.UID).LastModified));

            int ct = -1;

            using (var p = new ProgressManager.ProgressInstance() { Text = "Syncing Cloud", MaxValue = copyFromCloudToLocal.Count + copyFromLocalToCloud.Count })
            {
                foreach (SongData songData in copyFromLocalToCloud) {
                    p.Text = ("Syncing Local>Cloud");
                    p.CurrentValue = (++ct);
                    try {
                        game.ValleVio.UploadSong(songData.FileSystemPath, AuthCode);
                        game.ValleVio.MarkAsSynced(songData.FileSystemPath);
                    }
                    catch (Exception e) {
                        game.EZSetAlert("Failed to upload " + songData.Name, e.Message, AlertTypes.exclamation);
                    }
                }
                foreach (valleVioCore.CloudFile cloudFile in copyFromCloudToLocal) {
                    if (cloudFile.CloudPath == null) cloudFile.CloudPath = cloudFile.FileSystemPath.Replace("\\","/").Split('/').Last();
                    p.Text = ("Syncing Cloud>Local");
                    p.CurrentValue = (++ct);
                    try {
                        game.ValleVio.GetCloudFile(AuthCode, cloudFile.CloudPath, cloudFile.UID);
                    }
                    catch (Exception e) {
                        game.EZSetAlert("Failed to download " + cloudFile.CloudPath, e.Message, AlertTypes.exclamation);
                    }
                }
            }
            if (ct >= -1) ForceLocalRefresh();
            await RefreshLocal();
        }

        private bool refreshingLocal = false;

        public async Task RefreshLocal() {
           
#if DEBUG
            Debug.WriteLine("refreshing local");
#endif
            if (!refreshingLocal) {
                refreshingLocal = true;
                try {
                try {
                    System.IO.Directory.CreateDirectory(PathHelper.FixPath(Settings.UserFolder + "\\" +SelbevexCoreGame.GameShortCut.ValleVio.UserId + "_Songs"));
                }
                catch {
                    // ignored
                }
                string tocPath = PathHelper.FixPath(Settings.UserFolder + "\\" +SelbevexCoreGame.GameShortCut.ValleVio.UserId + "_Songs\\toc.dat");
                if (System.IO.File.Exists(tocPath)) {
                    var tocJson = System.IO.File.ReadAllText(tocPath);
                    LocalSongs = JsonConvert.DeserializeObject<List<SongData>>(tocJson);
                }
                else ForceLocalRefresh();
                }
                finally {
                    refreshingLocal = false;
                }
            }
        }

        public void RefreshCloud(SelbevexCoreGame game) {
            CloudSongs = game.ValleVio.GetCloudFolder(game.ValleVio.AccessToken).Files.ToList();
        }

        public void SaveLocal(SongData song, bool dontRemember = false) {
            try
            {
                System.IO.Directory.CreateDirectory(PathHelper.FixPath(Settings.UserFolder + "\\" +SelbevexCoreGame.GameShortCut.ValleVio.UserId + "_Songs"));

            }
            catch
            {
                // ignored
            }

            var savePath = PathHelper.FixPath(Settings.UserFolder + "\\" + SelbevexCoreGame.GameShortCut.ValleVio.UserId + "_Songs\\" + song.UID.ToString() + ".eez");
            song.LastModified = DateTime.Now;
            song.FileSystemPath = savePath;
            var storeString = JsonConvert.SerializeObject(song, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            storeString = Funzip.Zip(storeString);

            System.IO.File.WriteAllText(savePath, storeString);
            SelbevexCoreGame.GameShortCut.ValleVio.UploadSong(savePath, SelbevexCoreGame.GameShortCut.ValleVio.AccessToken);
            var filei = new System.IO.FileInfo(savePath);

            if (song.Folder == "trashcan") {
                System.IO.File.Delete(savePath);
            }
            else {
                if (!dontRemember)
                {
                    if (SelbevexCoreGame.GameShortCut.UserSettings.RememberSong)
                    {
                        SelbevexCoreGame.GameShortCut.UserSettings.RememberFileName = savePath;
                        SelbevexCoreGame.GameShortCut.DoSaveSettings();
                    }
                }
            }
            ForceLocalRefresh();
        }

        private void ForceLocalRefresh() {
            var SongFiles = System.IO.Directory.GetFiles(PathHelper.FixPath(Settings.UserFolder + "\\" +SelbevexCoreGame.GameShortCut.ValleVio.UserId + "_Songs"), "*.ee?");

            var tmpList = new List<SongData>();

            using (var p = new ProgressManager.ProgressInstance() { Text = "Syncing Local", MaxValue = SongFiles.Length })
            {
                int ct = 0;
                foreach (string t in SongFiles) {
                    ct++;
                    p.CurrentValue = ct;
                    p.Text = ("Processing " + t);
                    
#if DEBUG
                    Debug.WriteLine("Processing " + t);
#endif
                    Solids.LoadingMessage = ("Processing " + t.Replace("\\", "/").Split('/').Last());
                    try {
                        var tmpSong = SongData.GetSong(t);
                        if (tmpSong.UID == Guid.Empty) {
                            tmpSong.UID = Guid.NewGuid();
                            SongData.SaveSong(t,tmpSong);
                        }
                        tmpSong.Channels = null;
                        tmpSong.OrderChannelsSetter = null;
                        tmpSong.FileSystemPath = t;
                        if (LocalSongs.Any(x=>x.UID == tmpSong.UID)) {
                            var oldMapping = LocalSongs.First(x => x.UID == tmpSong.UID);
                            var i = LocalSongs.IndexOf(oldMapping);
                            var tmpOld = LocalSongs[i];
                            LocalSongs[i] = tmpSong;
                            tmpOld = LocalSongs[i];
                        } else {
                            Debug.WriteLine("adding " + tmpSong.FileName);
                            LocalSongs.Add(tmpSong);
                        }
                    } catch { // don't take a local file and sync to the cloud if it's invalid
                    }
                }
            }

            var tocPath = PathHelper.FixPath(Settings.UserFolder + "\\" +SelbevexCoreGame.GameShortCut.ValleVio.UserId + "_Songs\\toc.dat");
            var storeString = JsonConvert.SerializeObject(LocalSongs);
            System.IO.File.WriteAllText(tocPath, storeString);

            var deletables = LocalSongs.Where(x => x.Folder == "trashcan");

            foreach (var local in LocalSongs.Where(x => x.HasSyncToCloud && x.Folder == "trashcan")) {
                var path = PathHelper.FixPath(local.FileSystemPath);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
        }
    }
}
