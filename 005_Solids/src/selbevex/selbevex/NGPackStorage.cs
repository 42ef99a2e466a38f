/*
 * Builds and keeps an in-memory catalogue of installed loop packs, grouped as channel types, then
 * packs, then loops, and resolves song block references against it. SyncPacks (reached through
 * ReSync or UpdateInstalledPacks) scans the pack folder for .toc files into InstalledPacks and
 * marks which are licensed. ProcessInstalledPacks then walks each licensed pack's folders to
 * rebuild ChannelTypes, giving every pack and loop Guids derived from the pack Id, and appends a
 * Master channel of visual backgrounds. GetLoop, LoadUnloadedLoops and CleanUp look up loops in
 * ChannelTypes by channel format, pack Id and loop Id. ChannelTypes stays null until the first
 * processing run, and the static Syncing flag keeps syncs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using selbevex.AudioDecoder;
using selbevex.Helpers;
using valleVio;
using static global::valleVio.DataModels;
using SolmeTro;
using Microsoft.Xna.Framework.Graphics;
using Color = Microsoft.Xna.Framework.Color;
using File = System.IO.File;

namespace selbevex
{
    public class NGPackStorage
    {
        public List<Action> NonDrawActions = new List<Action>();
        /// <summary>
        /// Filled by SyncPacks from the .toc scan; only entries whose IsCorrectlyLicensed is true
        /// are turned into channel types.
        /// </summary>
        public List<InstalledPackDetails> InstalledPacks = new List<InstalledPackDetails>();

        /// <summary>
        /// One installed pack as read from a .toc file name: Name and Id come from the name,
        /// Checksum from a sibling .csm file if present, and the license fields are set later by
        /// SyncPacks.
        /// </summary>
        public class InstalledPackDetails
        {
            public string FullPath { get; set; }
            public string FileName { get; set; }
            public string Name { get; set; }
            public Guid Id { get; set; }
            public bool IsCurrentVersion { get; set; }
            public bool IsCorrectlyLicensed { get; set; }
            public string Checksum { get; set; }
            /// <summary>
            /// Holds 1 until SyncPacks copies the service's usage license in, or sets 6 for every
            /// pack in render mode.
            /// </summary>
            public int License { get; set; } = 1;
        }

        public NGPackStorage(SelbevexCoreGame game)
        {
           
        }

        /// <summary>
        /// Makes a per-pack or per-loop Guid by replacing the last 6 characters of baseId with the
        /// pack and loop numbers, each zero-padded to 3 decimal digits. For example pack 2 and loop
        /// 15 end the Guid in 002015. Decimal digits are valid hex, so the result parses; a number
        /// above 999 lengthens the text and a negative one adds a '-', and either way Guid.Parse
        /// throws FormatException.
        /// </summary>
        public Guid GuidBuilder(Guid baseId, int pack, int loop)
        {
            var stg = baseId.ToString();
            var bs = stg.Substring(0, stg.Length - 6); //strip last 6 chars...
            var pbs = PadInt(pack, 3);
            var lbs = PadInt(loop, 3);
            var built = bs + pbs + lbs;
            return Guid.Parse(built);
        }

        /// <summary>
        /// Like the three-argument overload but replaces the last 7 characters, putting the
        /// channel-type index in front of the pack and loop digits, so the same loop gets a
        /// distinct Guid for each channel type. With chanType 2, pack 5 and loop 3 the Guid ends in
        /// 2005003. Only a single-digit chanType keeps the length at 36; ProcessInstalledPacks
        /// passes 0 to 6.
        /// </summary>
        public Guid GuidBuilder(Guid baseId, int pack, int loop, int chanType)
        {
            var stg = baseId.ToString();
            var bs = stg.Substring(0, stg.Length - 7); //strip last 7 chars...
            var pbs = PadInt(pack, 3);
            var lbs = PadInt(loop, 3);
            var dbs = chanType.ToString();
            var built = bs + dbs + pbs + lbs;
            return Guid.Parse(built);
        }

        /// <summary>
        /// Left-pads the decimal text of i with zeros up to ln characters; text already ln or
        /// longer comes back unchanged, so PadInt(7, 3) is 007 and PadInt(1234, 3) is 1234.
        /// </summary>
        public String PadInt(int i, int ln)
        {
            var rs = i.ToString();
            while (rs.Length < ln)
                rs = "0" + rs;
            return rs;
        }

        /// <summary>
        /// One channel-type folder inside a licensed pack, or the synthetic Master entry; Name is
        /// matched case-insensitively against a song channel's ChannelFormat.
        /// </summary>
        public class ChannelTypeModel
        {
            public Guid ProductId { get; set; }
            public string ChannelType { get; set; }
            public string Name { get; set; }
            public string PackName { get; set; }
            public string PrettyNameName { get; set; }
            public Texture2D ChannelImage { get; set; }
            public Color Color { get; set; }
            public List<NGPackModel> Packs { get; set; } = new List<NGPackModel>();
        }

        /// <summary>
        /// Per-folder override; ProcessInstalledPacks creates one only for paths containing a fixed
        /// marker, and its VolumeBoost is copied into every loop of that folder.
        /// </summary>
        public class BundleDetails
        {
            public string Author { get; set; }
            public string Blurb { get; set; }

            public float VolumeBoost { get; set; }
        }

        /// <summary>
        /// A numbered pack folder inside a channel type. PackId is built with loop number 0 and no
        /// channel digit, BetterPackId with the channel-type digit.
        /// </summary>
        public class NGPackModel
        {
            public Guid PackId;
            public Guid BetterPackId { get; internal set; }
            public Texture2D PackImage;
            public string Name;
            public string NameWithControlChars { get; set; }
            public string Author;
            public Texture2D ArtistImage;
            public Texture2D ArtistImageMini;
            public List<NGLoopModel> Loops { get; set; } = new List<NGLoopModel>();
        }

        /// <summary>
        /// Null until ProcessInstalledPacks first runs, then replaced with a fresh list on each
        /// run; the Master entry is added as the last item.
        /// </summary>
        public List<ChannelTypeModel> ChannelTypes { get; set; }
        public List<NGProduct> LicensedPacks { get; set; }

        /// <summary>
        /// One audio loop. Id encodes the installed pack Guid, pack number and loop number;
        /// BetterId adds the channel-type digit, so loops with equal numbers in different channel
        /// folders of one pack share Id but not BetterId.
        /// </summary>
        public class NGLoopModel : IDisposable
        {
            public bool RequestedImageGen;
            public bool RequestedAudioLoad;


            
            public enum ChannelRequired
            {
                Left,
                Right,
                Stereo
            }
            
            
            public Guid Id { get; set; }
            public Guid BetterId { get; set; }
            public string Name { get; set; }
            public string PackName { get; set; }
            public string Path { get; set; }
            public string PrettyName { get; set; }
            public string Author { get; set; }
            
            public int NativeBPM;
            
            [Newtonsoft.Json.JsonIgnore]
            public int RequestedImageCount { get; internal set; }
            
            public float VolumeBoost { get; set; }
            public void Dispose()
            {
                
            }
        }

        /// <summary>
        /// Walks the non-master channels of the current song and, for each block naming both a pack
        /// and a loop, disposes the matching loop and removes it from its pack, matching by
        /// BetterId against the block's BetterLoop. Channel type and pack are found with First, so
        /// a block whose channel format or pack is absent from ChannelTypes throws
        /// InvalidOperationException, while an unmatched loop is simply skipped.
        /// </summary>
        public void CleanUp(SelbevexCoreGame game, int seconds)
        {
            // ChannelTypes is null until ProcessInstalledPacks has run, so there is nothing to
            // remove yet.
            if (game.NGPackStorage.ChannelTypes == null)
                return; //This is probably mid-file render, and we shouldn't bother right now.
            
            foreach (var masterSongChannel in game.MasterSong.Channels.Where(fg => fg.IsMaster == false))
            {
                var channel = game.NGPackStorage.ChannelTypes
                    .First(x => x.Name.ToLower() == masterSongChannel.ChannelFormat.ToLower());

                foreach (var blocksValue in masterSongChannel.Blocks.Values.Where(x =>
                    (x != null && x.Loop != null && x.Pack != null)))
                {
                    var pk = channel.Packs.First(pp => pp.PackId == blocksValue.Pack);
                    var lp = pk.Loops.FirstOrDefault(pp => pp.BetterId == blocksValue.BetterLoop);

                    if (lp != null)
                    {
                        Debug.WriteLine($"Removing NGLoop: {lp.Path}");
                        lp.Dispose();
                        pk.Loops.Remove(lp);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers every distinct loop referenced by the current song's non-master blocks, matched
        /// by Id rather than BetterId, and asks NGPackStorageEngine for a cache item for each while
        /// a progress instance counts them. Being async void, callers cannot await it or catch its
        /// exceptions.
        /// </summary>
        public async void LoadUnloadedLoops(SelbevexCoreGame game)
        {
            // The shared wrapped cache is emptied under its own lock before reloading, so items
            // built for the previous set of loops are discarded.
            lock (NGPackStorageEngine.WrappedCache) NGPackStorageEngine.WrappedCache.Clear();

            List<NGLoopModel> loopsToLoad = new List<NGLoopModel>();
            foreach (var masterSongChannel in game.MasterSong.Channels.Where(x => x.IsMaster == false))
            {
                foreach (var blocksValue in masterSongChannel.Blocks.Values.Where(x =>
                    (x != null && x.Loop != null && x.Pack != null)))
                {
                    // A block whose channel format, pack or loop Id is not in ChannelTypes makes
                    // First throw; the message is logged and only that block is skipped.
                    try
                    {
                        var dbg1 = game.NGPackStorage.ChannelTypes
                            .First(x => x.Name.ToLower() == masterSongChannel.ChannelFormat.ToLower());
                        var dbg2 = dbg1.Packs.First(pp => pp.PackId == blocksValue.Pack);
                        var thingy = dbg2.Loops.First(pp => pp.Id == blocksValue.Loop);
                        // Several blocks can reuse one loop; the Contains check keeps each model
                        // once, so it is requested once.
                        if (!loopsToLoad.Contains(thingy))
                        {
                            loopsToLoad.Add(thingy);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.Message);
                    }
                }
            }

            using (var p = new ProgressManager.ProgressInstance()
            {
                Text = "Loading Loops",
                MaxValue = loopsToLoad.Count,
                Texture = AlertTypes.disk
            })
            {
                var c = 0;
                foreach (var ngLoopModel in loopsToLoad)
                {
                    bool cantAffordPreload = false;

                    if (!cantAffordPreload)
                    {
                        NGPackStorageEngine.GetCacheItem(game.MasterSong, ngLoopModel, true);
                    }
                    
                    // CurrentValue is set before incrementing, so with 4 loops the bar shows 0, 1,
                    // 2 and 3, and the using block disposes the progress instance after the last
                    // one.
                    p.CurrentValue = c;
                    c++;
                    
                    await Task.Delay(0);
                    
                    
                }
            }
        }

        /// <summary>
        /// Resolves a block's pack and loop Ids to a loop model, returning null when either Id is
        /// null, when the channel type has no pack with that Id, or when no loop has that Id. The
        /// channel type itself is found with First, so an unknown channel format still throws, and
        /// calling this while ChannelTypes is null throws NullReferenceException.
        /// </summary>
        public NGLoopModel GetLoop(SongData masterSong, SongData.Channel channel, Guid? pack, Guid? loop)
        {
            if (pack == null || loop == null)
                return null;
            
            var ch = ChannelTypes.First(ct => ct.Name.ToLower() == channel.ChannelFormat.ToLower());
            
            // Checked first so a missing pack returns null instead of making the First below
            // throw.
            if(ch.Packs.All(packi => packi.PackId != pack))
                return null;

            var pa = ch.Packs.First(packi => packi.PackId == pack);

            // The null-conditional operators tolerate a null Loops list and null entries, both
            // giving null.
            var lo = pa.Loops?.FirstOrDefault(loopi => loopi?.Id == loop);
            
            return lo;
        }


        /// <summary>
        /// Rescans installed packs and rebuilds ChannelTypes. SyncPacks contains no await, so it
        /// runs to the end before this returns and UpdateInstalledLicenses follows a finished sync.
        /// </summary>
        internal void ReSync(SelbevexCoreGame game)
        {
            UpdateInstalledPacks(game, true);
            UpdateInstalledLicenses(game, "ReSync");
        }

        public enum LicenseName
        {
            Remix,
            NonProfit,
            Charity,
            Hobbyist,
            ContentCreator,
            SmallBusiness,
            Unlimited
        }

        /// <summary>
        /// Strict lookup by channel type name, pack Id and loop Id; unlike the nullable overload,
        /// any missing level makes First throw InvalidOperationException.
        /// </summary>
        public NGLoopModel GetLoop(string chanType, Guid pack, Guid loop)
        {
            return ChannelTypes.First(ct => ct.Name.ToLower() == chanType.ToLower()).Packs
                .First(packi => packi.PackId == pack).Loops.First(loopi => loopi.Id == loop);
        }

        /// <summary>
        /// Lists the .toc files directly in the pack storage folder, creating the folder if absent
        /// so a fresh install yields an empty list. A name like My_Pack__&lt;guid&gt;.toc gives
        /// Name My Pack and an Id parsed from the text after the first double underscore.
        /// </summary>
        public List<InstalledPackDetails> GetInstalledPacks(SelbevexCoreGame game)
        {
            List<InstalledPackDetails> r = new List<InstalledPackDetails>();
            var lx = PathHelper.FixPath(game.Settings.PackStorageLocation);
            if (!Directory.Exists(lx))
            {
                Directory.CreateDirectory(lx);
            }
            var files = Directory.GetFiles(lx, "*.toc");
            foreach (var file in files)
            {
                Debug.WriteLine(file);
                InstalledPackDetails it = new InstalledPackDetails();
                it.FullPath = file;
                it.FileName = file.Replace('/', '\\').Split('\\').Last();
                // Drops the last four characters, the .toc extension.
                var baseName = it.FileName.Substring(0, it.FileName.Length - 4);
                // The checksum file has the same path with .toc replaced by .csm; Checksum stays
                // null when it is absent.
                if (File.Exists(file.Replace(".toc", ".csm")))
                {
                    it.Checksum = File.ReadAllText(file.Replace(".toc", ".csm"));
                }
                // A name without a double underscore makes IndexOf return -1 and Substring throw
                // ArgumentOutOfRangeException; text after it that is not a Guid makes Guid.Parse
                // throw FormatException. Either escapes to the caller.
                var idx = baseName.IndexOf("__");
                it.Name = baseName.Substring(0, idx).Replace("_", " ");
                var idstr = baseName.Substring(idx + 2, baseName.Length - idx - 2);
                it.Id = Guid.Parse(idstr);
                
                r.Add(it);
            }
            return r;
        }

        /// <summary>
        /// Static, so it is shared by every instance; it is set while a sync runs and makes later
        /// calls return at once.
        /// </summary>
        public static bool Syncing = false;
        
        /// <summary>
        /// Entry point used by ReSync; forwards to SyncPacks.
        /// </summary>
        public void UpdateInstalledPacks(SelbevexCoreGame game, bool checkLicenses = true)
        {
            SyncPacks(game);
        }

        /// <summary>
        /// Does nothing unless the game's account is authenticated. In normal use it fetches
        /// licensed products from the service, rescans installed packs and marks those whose Id
        /// matches a LoopPack product as licensed with that product's usage license. When a render
        /// file is set it skips the service call and marks every installed pack licensed with
        /// license 6. It then rebuilds ChannelTypes.
        /// </summary>
        public async void SyncPacks(SelbevexCoreGame game)
        {
            // Syncing is cleared only after ProcessInstalledPacks returns normally, so a throw
            // during the scan or processing leaves it set and later syncs return here.
            if (Syncing)
                return;

            if (game.ValleVio.Authenticated)
            {
                Syncing = true;

                List<NGProduct> licensed = null;
              
                if (String.IsNullOrWhiteSpace(game.RenderFile))
                {
                  // licensed stays null in render mode; the loop that reads it runs only under the
                  // same condition.
                  licensed = game.ValleVio.GetLicensedSamplePacks(game.ValleVio.AccessToken);  
                }
                    
                    
                InstalledPacks = GetInstalledPacks(game);
                
                if (String.IsNullOrWhiteSpace(game.RenderFile))
                {
                    // Installed packs with no matching product keep IsCorrectlyLicensed false and
                    // are skipped by processing; products that are not installed are ignored.
                    foreach (var x in licensed.Where(x => x.ProductType == ProductType.LoopPack))
                    {
                        var with = InstalledPacks.FirstOrDefault(ip => ip.Id == x.Id);
                        if (with != null)
                        {
                            with.IsCorrectlyLicensed = true;
                            with.License = x.UsageLicense;
                        }
                    }
                }
                else
                {
                    foreach (var x in InstalledPacks)
                    {
                        x.IsCorrectlyLicensed = true;
                        x.License = 6;
                    }
                    
                }
                
                
                ProcessInstalledPacks(game, "SyncPacks");

                Syncing = false;
            }
        }

        public async void UpdateInstalledLicenses(SelbevexCoreGame game, [CallerMemberName] string cmm = "")
        {
            
        }

        /// <summary>
        /// Rebuilds ChannelTypes from the licensed installed packs. A first pass only counts
        /// channel-type folders to size the progress bar; the second pass creates a channel type
        /// per folder, a pack per numbered subfolder and a loop per supported audio file, then adds
        /// the Master channel and sets AllLoaded. cmm receives the caller's member name through
        /// CallerMemberName and is only logged.
        /// </summary>
        private void ProcessInstalledPacks(SelbevexCoreGame game, [CallerMemberName] string cmm = "")
        {
            Debug.WriteLine("Process installed packs: " + cmm);
            
            var filesc = 0;
            var toproc = InstalledPacks.Where(x => x.IsCorrectlyLicensed).ToList();
            
            Debug.WriteLine(toproc);
            
            foreach (var x in InstalledPacks.Where(x => x.IsCorrectlyLicensed))
            {
                var typFolders = SelbevexPackFormatFileSystem.GetFolders(x.FullPath);
                foreach (var typefolder in typFolders)
                {
                    filesc++;
                }
            }

            // A new list replaces the old one, so channel types from packs no longer licensed or
            // installed disappear.
            ChannelTypes = new List<ChannelTypeModel>();

            var g = 0;
            
            using (var p = new ProgressManager.ProgressInstance
            {
                Text = "Processing Packs",
                MaxValue = filesc
            })
            {
               

                foreach (var x in InstalledPacks.Where(x => x.IsCorrectlyLicensed))
                {
                  
                    var typFolders = SelbevexPackFormatFileSystem.GetFolders(x.FullPath);

                    // Six fixed colours, indexed by the channel-type switch below; unknown types
                    // get white instead.
                    Color[] chanCols = new Color[6];
                    chanCols[0] = new Color(104, 209, 105);
                    chanCols[1] = new Color(205, 199, 101);
                    chanCols[2] = new Color(99, 131, 209);
                    chanCols[3] = new Color(166, 73, 91);
                    chanCols[4] = new Color(133, 133, 133);
                    chanCols[5] = new Color(88, 65, 85);

                    var bs = game.Settings.PackStorageLocation;

                    // Artist textures keyed by author name with spaces removed, plus a _mini
                    // suffix for small images. It is recreated per installed pack, so images are
                    // shared only among that pack's folders.
                    Dictionary<string, Texture2D> artists = new Dictionary<string, Texture2D>();

                    int typIdx = 0;
                    foreach (var typefolder in typFolders)
                    {
                        typIdx++;
                        g++;
                        p.CurrentValue = g;
                        // SubText shows the pack name and the last segment of the folder path,
                        // such as My Pack / 01_Bass.
                        p.SubText = x.Name + " / " + typefolder.Replace('\\', '/').Split('/').Last();
                        var path = x.FullPath + "\\" + typefolder;
                        path = PathHelper.FixPath(path);


                        BundleDetails b = null;


                        // Only paths containing this marker get a BundleDetails; its VolumeBoost
                        // of 1 equals the default used when b is null.
                        if (path.Contains("Zeus"))
                        {
                            b = new BundleDetails
                            {
                                Author = "Sample House",
                                VolumeBoost = 1f
                            };
                        }


                        var ct = new ChannelTypeModel();

                        ct.PackName = x.Name;
                        ct.ProductId = x.Id;

                        ct.Name = path.Replace("/", "\\").Split('\\').Last();
                        // The channel type is the text after the last underscore of the whole
                        // path, lowercased; a folder ending _Bass gives bass, colour index 2 and
                        // fi 2.
                        var ctype = path.Split('_').Last().ToLower();
                        ct.ChannelType = ctype;
                        ct.PrettyNameName = x.Name + " / " + ctype;
                        var fi = 0;

                        // fi becomes the channel digit in BetterPackId and each BetterId: 0 to 5
                        // for the six known types and 6 for any other.
                        switch (ctype)
                        {
                            case "breaks":
                                ct.Color = chanCols[0];
                                fi = 0;
                                break;
                            case "lead":
                                ct.Color = chanCols[1];
                                fi = 1;
                                break;
                            case "bass":
                                ct.Color = chanCols[2];
                                fi = 2;
                                break;
                            case "atmos":
                                ct.Color = chanCols[3];
                                fi = 3;
                                break;
                            case "vocals":
                                ct.Color = chanCols[4];
                                fi = 4;
                                break;
                            case "sfx":
                                ct.Color = chanCols[5];
                                fi = 5;
                                break;
                            default:
                                ct.Color = Color.White;
                                fi = 6;
                                break;
                        }

                        var packFolders = SelbevexPackFormatFileSystem.GetFolders(path).ToList();

                        foreach (var pff in packFolders)
                        {
                            var fullPath = x.FullPath + "\\" + pff;
                            var folderName = fullPath.Replace("/", "\\").Split('\\').Last();
                            // The pack number is the text before the first underscore of the
                            // folder name and must parse as an int, or int.Parse throws and
                            // processing stops.
                            var packid = int.Parse(folderName.Replace("\\", "").Replace("/", "").Split('_').First());

                            var namePack = folderName.Split("_".ToCharArray());
                            // Everything after that first underscore, with hyphens turned into
                            // spaces, holds name and author around a tilde. For
                            // 03_Deep-Grooves~Some-Artist this gives pack number 3, packName Deep
                            // Grooves and packAuthor Some Artist; without a tilde both get the
                            // whole text.
                            folderName = folderName.Substring(namePack[0].Length + 1).Replace("-", " ");

                            var packName = folderName.Split('~').First();
                            var packAuthor = folderName.Split('~').Last();
                            var packAltName = namePack[0];

                            NGPackModel pm = new NGPackModel();
                            pm.Name = packName.Replace("_", " ");
                            pm.NameWithControlChars = packName;
                            pm.Author = packAuthor;
                            // Loop slot 0 stands for the pack itself; BetterPackId also carries
                            // the channel digit.
                            pm.PackId = GuidBuilder(x.Id, packid, 0);
                            pm.BetterPackId = GuidBuilder(x.Id, packid, 0, fi);

                            // Optional text files listing display names in file order; when both
                            // exist, the (1) copy is read last and wins.
                            var packNameRequest = fullPath + "\\loopNames.txt";
                            var packNameRequestDouble = fullPath + "\\loopNames (1).txt";
                            List<string> loopNames = null;
                            if (SelbevexPackFormatFileSystem.FileExists(packNameRequest))
                                loopNames = SelbevexPackFormatFileSystem.ReadAllLines(packNameRequest);
                            if (SelbevexPackFormatFileSystem.FileExists(packNameRequestDouble))
                                loopNames = SelbevexPackFormatFileSystem.ReadAllLines(packNameRequestDouble);

                            if (SelbevexPackFormatFileSystem.FileExists(fullPath + "\\packImage.png"))
                            {
                                pm.PackImage =
                                    Texture2D.FromStream(game.GraphicsDevice,
                                        SelbevexPackFormatFileSystem.GetStream(fullPath + "\\packImage.png"));
                            }

                            // Artist image lookup order: this pack's cache, then the shared
                            // artistInfo folder, then artist.png inside the pack folder. When no
                            // image is found ArtistImage stays null and nothing is cached, so the
                            // next pack by the same author checks again.
                            var aa = packAuthor.Replace(" ", "");
                            if (artists.ContainsKey(aa))
                            {
                                pm.ArtistImage = artists[aa];
                            }
                            else
                            {
                                if (SelbevexPackFormatFileSystem.FileExists("c\\artistInfo\\" + aa + ".png"))
                                {
                                    pm.ArtistImage = Texture2D.FromStream(game.GraphicsDevice,
                                        File.OpenRead(PathHelper.FixPath("c\\artistInfo\\" + aa + ".png")));
                                    artists.Add(aa, pm.ArtistImage);
                                }
                                else
                                {
                                    if (SelbevexPackFormatFileSystem.FileExists(fullPath + "\\artist.png"))
                                    {
                                        pm.ArtistImage =
                                            Texture2D.FromStream(game.GraphicsDevice,
                                                SelbevexPackFormatFileSystem.GetStream(fullPath + "\\artist.png"));
                                        artists.Add(aa, pm.ArtistImage);
                                    }
                                }
                            }

                            // Same three-step lookup for the small artist image, cached under the
                            // author key plus _mini.
                            aa = packAuthor.Replace(" ", "");
                            if (artists.ContainsKey(aa + "_mini"))
                            {
                                pm.ArtistImageMini = artists[aa + "_mini"];
                            }
                            else
                            {
                                if (SelbevexPackFormatFileSystem.FileExists("c\\artistInfo\\" + aa + "_mini.png"))
                                {
                                    pm.ArtistImageMini = Texture2D.FromStream(game.GraphicsDevice,
                                        File.OpenRead(PathHelper.FixPath("c\\artistInfo\\" + aa + "_mini.png")));
                                    artists.Add(aa + "_mini", pm.ArtistImageMini);
                                }
                                else
                                {
                                    if (SelbevexPackFormatFileSystem.FileExists(fullPath + "\\artist_mini.png"))
                                    {
                                        pm.ArtistImageMini =
                                            Texture2D.FromStream(game.GraphicsDevice,
                                                SelbevexPackFormatFileSystem.GetStream(fullPath + "\\artist_mini.png"));
                                        artists.Add(aa + "_mini", pm.ArtistImageMini);
                                    }
                                }
                            }


                            // Supported audio files are sorted by path before indexing, because
                            // wavIdx picks the matching loopNames line and is the fallback loop
                            // number; adding or renaming a file shifts both for every later file.
                            var wc = SelbevexPackFormatFileSystem.GetFiles(fullPath)
                                .Where(AudioDecoderManager.IsSupportedExtension);
                            var wavIdx = 0;
                            foreach (var wav in wc.OrderBy(o => o))
                            {
                                var ext = wav.Split('.').Last();
                                if (AudioDecoderManager.IsSupportedExtension(ext))
                                {
                                    // The info file is the audio path with its extension swapped
                                    // for inf, so kick.wav becomes kick.inf, resolved under the
                                    // installed pack's path.
                                    var tff = x.FullPath + "/" + wav.Substring(0, wav.Length - ext.Length) +
                                              "inf";
                                    var fileName = wav.Replace('/', '\\').Split('\\').Last();
                                    if (wav.Contains("lized"))
                                    {
                                        Debug.WriteLine("hello!");
                                    }
                                    // Display name priority: the .inf file's text as is; else the
                                    // loopNames line at this index; else the file name with .wav
                                    // or .wv removed and underscores turned into spaces. A result
                                    // shorter than 3 characters gets the pack name in front, so a
                                    // file 1.wav in pack Deep Grooves becomes Deep Grooves 1.
                                    if (SelbevexPackFormatFileSystem.FileExists(tff))
                                    {
                                        fileName = SelbevexPackFormatFileSystem.GetString(tff);
                                    }
                                    else
                                    {
                                        if (loopNames != null)
                                        {
                                            if (wavIdx < loopNames.Count)
                                            {
                                                fileName = loopNames[wavIdx];
                                            }
                                        }

                                        fileName = fileName.Replace(".wav", "").Replace(".wv", "").Replace("_", " ");
                                        if (fileName.Length < 3)
                                            fileName = folderName.Split('~').First() + " " + fileName;
                                    }

                                    // The loop's own name comes from the file name: text before
                                    // the first dot, then after the last hyphen. The author is the
                                    // part after the last tilde, or the pack author when there is
                                    // no tilde, since Split then returns the whole text.
                                    var namePackLoop = wav.Replace("\\", "/").Split('/').Last().Split('.').First()
                                        .Split('-').Last();
                                    var namePackLoopAuthor = namePackLoop.Split('~').Last();
                                    if (namePackLoopAuthor == null || namePackLoopAuthor == namePackLoop)
                                    {
                                        namePackLoopAuthor = packAuthor;
                                    }

                                    var namePackLoopName = namePackLoop.Split('~').First();
                                    var packIndex = wavIdx;
                                    // A leading integer before the first underscore becomes the
                                    // loop number in place of the sorted position; for
                                    // 07_Kick~Artist the loop number is 7 and the name Kick.
                                    // Without one the loop number is wavIdx, and two files with
                                    // the same leading number get the same Ids.
                                    if (int.TryParse(namePackLoop.Split('_').First(), out var parsedIndex))
                                    {
                                        packIndex = parsedIndex;
                                        namePackLoopName = namePackLoopName.Substring(namePackLoopName.IndexOf('_') + 1);
                                    }

                                    var sartIdx = PadInt(packIndex, 2) + "_";
                                    if (namePackLoopName.StartsWith(sartIdx + "_"))
                                    {
                                        namePackLoopName = namePackLoopName.Substring(sartIdx.Length + 1);
                                    }

                                    namePackLoopName = namePackLoopName.Replace("_", " ");

                                    // The display name computed above replaces this name only when
                                    // a loopNames file exists, so an .inf text alone does not
                                    // change Name.
                                    if (loopNames != null)
                                    {
                                        if (!string.IsNullOrWhiteSpace(fileName))
                                            namePackLoopName = fileName;
                                    }

                                    float vol = 1f;
                                    if (b != null)
                                    {
                                        vol = b.VolumeBoost;
                                    }

                                    // GetLoop and LoadUnloadedLoops find loops by Id, CleanUp by
                                    // BetterId, and both are built from the same pack and loop
                                    // numbers, BetterId adding fi.
                                    pm.Loops.Add(new NGLoopModel
                                    {
                                        Name = namePackLoopName,
                                        Author = namePackLoopAuthor,
                                        PackName = packName.Replace("_", " "),
                                        Path = x.FullPath + wav,
                                        Id = GuidBuilder(x.Id, packid, packIndex),
                                        BetterId = GuidBuilder(x.Id, packid, packIndex, fi),
                                        VolumeBoost = vol
                                    });

                                    // Counts only supported audio files, keeping it aligned with
                                    // loopNames lines.
                                    wavIdx++;
                                }
                            }

                            ct.Packs.Add(pm);
                        }

                        ChannelTypes.Add(ct);
                    }
                }
            }


            // The Master channel is added after all pack folders and outside the license filter,
            // so it exists even when no pack is licensed; its Name Master is what the channel-type
            // lookups compare against.
            var ctx = new ChannelTypeModel
            {
                Name = "Master",
                PrettyNameName = "Master",
                Color = Color.White,
                ProductId = Solids.VizGuid
            };
            var vizBackgroundsLocation = Solids.DefaultContentManager.RootDirectory + PathHelper.FixPath("\\vizbg");
            var fls = Directory.GetFiles(vizBackgroundsLocation).Select(p => p.Replace("\\", "/"));
            var names = fls.Select(x => x.Split('/').Last());
            var loopsx = new List<NGLoopModel>();
            foreach (var fl in fls)
            {
                var name = fl.Split('/').Last();
                // Each background file's Id is VizGuid with its last two characters replaced by
                // the text before the first underscore of the file name, so 0a_Stars.png gives an
                // Id ending in 0a and Name Stars. A prefix that does not make a valid Guid, such
                // as three characters or a non-hex letter, means the file is skipped.
                var tepid = Solids.VizGuid.ToString().Substring(0, Solids.VizGuid.ToString().Length - 2);
                var secpid = name.Split('_').First();
                tepid += secpid;
                if (Guid.TryParse(tepid, out var gid))
                {
                    var atname = name.Split('_').Last();
                    var nameout = atname.Split('.').First();
                    loopsx.Add(new NGLoopModel()
                    {
                        Id = gid,
                        BetterId = gid,
                        Name = nameout
                    });
                }
            }

            // A single Viz pack holds every background loop; its PackId and BetterPackId are
            // VizGuid itself, and each loop's Id and BetterId are the same derived Guid.
            var vizPacks = new List<NGPackModel>()
            {
                new NGPackModel()
                {
                    Name = "Viz", Author = "Studio Crew", PackId = Solids.VizGuid, BetterPackId = Solids.VizGuid,
                    Loops = loopsx
                }
            };
            ctx.Packs = vizPacks;
            ctx.ProductId = Solids.VizGuid;
            ChannelTypes.Add(ctx);



            // Set only after Master is added, once ChannelTypes is complete.
            game.AllLoaded = true;
        }
    }
}
