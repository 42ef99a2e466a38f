using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using selbevex.Helpers;
using selbevex.Screens;
using selbevex.Screens.Menus;
using dorvezo.Screens;

namespace selbevex.Tests;

/// <summary>
/// Packs, songs, library and settings. Packs are written by the test into the game's pack folder and
/// owned (or not) through the valleVio stand-in; NGPackStorage, SongData, LibraryManager, FileSubMenu and
/// DoLoadSettings run as the program runs them, on the game's thread.
/// </summary>
[Collection("game")]
public class StorageTests : IDisposable
{
    private const int Bpm = 120;

    private readonly GameHost host = GameHost.Instance;
    private readonly Guid owned = Guid.NewGuid();
    private readonly Guid notOwned = Guid.NewGuid();
    private readonly List<string> written = new List<string>();
    private readonly List<Guid> songsMade = new List<Guid>();
    private readonly string settingsText, userSettingsText, rememberedBefore;
    private readonly (NGPackStorage storage, bool allLoaded, SongData song, bool unsaved, Settings settings, UserSettings user) before;

    public StorageTests()
    {
        ValleVioTests.EnsureSignedIn();
        settingsText = ReadOrNull("eee2_v1M.Settings");
        userSettingsText = ReadOrNull("eee2_v1M.UserSettings");
        before = host.Run(g => (g.NGPackStorage, g.AllLoaded, g.MasterSong, g.UnsavedChanges, g.Settings, g.UserSettings));
        rememberedBefore = before.user.RememberFileName;
    }

    public void Dispose()
    {
        host.Run(g =>
        {
            (g.NGPackStorage, g.AllLoaded, g.MasterSong, g.UnsavedChanges, g.Settings, g.UserSettings) = before;
            g.UserSettings.RememberFileName = rememberedBefore;
        });
        // the library (in memory, toc.dat and the cloud) as it was: other tests list its folders
        var userId = host.Run(g => g.ValleVio.UserId);
        var toc = PathHelper.FixPath(Settings.UserFolder + "/" + userId + "_Songs/toc.dat");
        if (File.Exists(toc))
            File.WriteAllText(toc, new JArray(JArray.Parse(File.ReadAllText(toc)).Where(s => !songsMade.Contains((Guid)s["UID"]))).ToString(Formatting.None));
        host.Run(g => g.Library.LocalSongs.RemoveAll(s => songsMade.Contains(s.UID)));
        foreach (var uid in songsMade)
            File.Delete(Path.Combine(host.DataHome, "valleVio", "users", userId.ToString(), "cloud", uid + ".eez"));
        Restore("eee2_v1M.Settings", settingsText);
        Restore("eee2_v1M.UserSettings", userSettingsText);
        File.Delete("packs.txt");
        foreach (var f in written)
            File.Delete(f);
    }

    private static string ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private static void Restore(string path, string text)
    {
        if (text == null) File.Delete(path);
        else File.WriteAllText(path, text);
    }

    // a loop of 4 equal parts, each a constant (left 1000·(k+1), right -1000·(k+1)), so each slice shows where it came from
    private static byte[] QuarteredLoop(int frames)
    {
        var samples = new short[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            var k = 4 * i / frames + 1;
            samples[2 * i] = (short)(1000 * k);
            samples[2 * i + 1] = (short)(-1000 * k);
        }
        return TestPack.Wav(samples);
    }

    /// <summary>Installs the owned pack (two type folders) and a pack not owned, grants the one, and syncs a
    /// NGPackStorage as Pack Sync does; the game uses it until the test ends.</summary>
    private NGPackStorage InstallAndSync()
    {
        var folder = host.Run(g => g.Settings.PackStorageLocation);
        Directory.CreateDirectory(folder);
        var png = host.Run(g =>
        {
            using var texture = new Texture2D(g.GraphicsDevice, 3, 2);
            texture.SetData(Enumerable.Repeat(Color.Red, 6).ToArray());
            using var ms = new MemoryStream();
            texture.SaveAsPng(ms, 3, 2);
            return ms.ToArray();
        });
        var shortLoop = TestPack.Wav(TestPack.Tone(4410, 110, 4000));
        var packs = new Dictionary<string, Dictionary<string, byte[]>>
        {
            [$"Storage_Test_Pack__{owned}.toc"] = new Dictionary<string, byte[]>
            {
                ["/01_breaks/000_Test-Beats~Me/loopNames.txt"] = Encoding.UTF8.GetBytes("Kick_Start\nUnused Name\n"),
                ["/01_breaks/000_Test-Beats~Me/02_Fill.wav"] = shortLoop,
                ["/01_breaks/000_Test-Beats~Me/01_Beat.wav"] = QuarteredLoop(4000),
                ["/01_breaks/000_Test-Beats~Me/02_Fill.inf"] = Encoding.UTF8.GetBytes("Big Fill"),
                ["/01_breaks/000_Test-Beats~Me/packImage.png"] = png,
                ["/02_bass/001_Low_End~You/03_Deep_Sub~Guest.wav"] = shortLoop,
                ["/02_bass/001_Low_End~You/notes.txt"] = Encoding.UTF8.GetBytes("not a loop"),
            },
            [$"Not_Owned__{notOwned}.toc"] = new Dictionary<string, byte[]> { ["/03_lead/000_Other~Them/01_Lead.wav"] = shortLoop },
        };
        // both are products of the shop (the stand-in serves them) and installed in the pack folder
        var shop = Path.Combine(host.DataHome, "valleVio", "packs");
        Directory.CreateDirectory(shop);
        foreach (var pack in packs)
        {
            foreach (var dir in new[] { shop, folder })
            {
                written.Add(Path.Combine(dir, pack.Key));
                TestPack.Write(written[^1], pack.Value);
            }
        }
        ValleVioTests.Grant(host.Run(g => g.ValleVio.UserName), owned);

        return host.Run(g =>
        {
            var storage = new NGPackStorage(g);
            storage.SyncPacks(g);
            g.NGPackStorage = storage;
            return storage;
        });
    }

    [Fact]
    public void OwnedPacksBecomeChannelTypesWithTheirLoopsNamesImageAndSlicesAndOthersDoNot()
    {
        var storage = InstallAndSync();

        var types = storage.ChannelTypes.Where(t => t.ProductId == owned).ToList();
        Assert.Equal(new[] { "01_breaks", "02_bass" }, types.Select(t => t.Name));
        Assert.Equal(new[] { "breaks", "bass" }, types.Select(t => t.ChannelType));
        Assert.Equal("Storage Test Pack / breaks", types[0].PrettyNameName);
        Assert.Equal("Master", storage.ChannelTypes.Last().Name);
        Assert.DoesNotContain(storage.ChannelTypes, t => t.ProductId == notOwned);
        Assert.Contains(storage.InstalledPacks, p => p.Id == notOwned && !p.IsCorrectlyLicensed && p.Name == "Not Owned");
        Assert.Contains(storage.InstalledPacks, p => p.Id == owned && p.IsCorrectlyLicensed && p.Name == "Storage Test Pack");

        // ids: the product id with its last digits replaced by pack and loop numbers (and the type's digit)
        var prefix = owned.ToString()[..^6];
        var beats = Assert.Single(types[0].Packs);
        Assert.Equal(("Test Beats", "Me", 3, 2), (beats.Name, beats.Author, beats.PackImage.Width, beats.PackImage.Height));
        Assert.Equal(prefix + "000000", beats.PackId.ToString());
        Assert.Equal(new[] { ("Kick Start", "Me", prefix + "000001"), ("Big Fill", "Me", prefix + "000002") },
            beats.Loops.Select(l => (l.Name, l.Author, l.Id.ToString())));
        var low = Assert.Single(types[1].Packs);
        var sub = Assert.Single(low.Loops);
        Assert.Equal(("Low End", "You", prefix + "001000"), (low.Name, low.Author, low.PackId.ToString()));
        Assert.Equal(("Deep Sub", "Guest", prefix + "001003", owned.ToString()[..^7] + "2001003"),
            (sub.Name, sub.Author, sub.Id.ToString(), sub.BetterId.ToString()));

        // a loop plays as 4 slices of one bar each at the song's tempo, in the loop's order
        var slices = host.Run(g =>
        {
            var song = new SongData(true) { BPM = Bpm };
            return Enumerable.Range(0, 4).Select(k => song.GetCachedSliceAsShortArray(beats.Loops[0], k)).ToList();
        });
        for (int k = 0; k < 4; k++)
        {
            Assert.Equal(2 * MathHelpers.BpmToSamples(Bpm), slices[k].Length);
            Assert.Equal(new[] { (short)(1000 * (k + 1)), (short)(-1000 * (k + 1)) }, slices[k].Distinct());
        }
    }

    private SongData MakeSong(NGPackStorage storage) => host.Run(g =>
    {
        var song = new SongData(true) { Name = "Storage Song", BPM = Bpm, SongLength = 8 };
        foreach (var type in storage.ChannelTypes.Where(t => t.ProductId == owned))
        {
            var pack = type.Packs[0];
            var loop = pack.Loops.Last();
            var block = new SongData.BlockData { Pack = pack.PackId, Loop = loop.Id, BetterLoop = loop.BetterId, Slice = 2 };
            block.AutomationSystem[1].Automation[3] = new SongData.AutomationDataClass(0.2f, 0.9f)
            {
                AmpStart = 0.5f, AmpEnd = 0.25f, TrickSystem = new SongData.TrickSystem { Type = 3, Pos = 0.5f, Speed = 8 }
            };
            block.SliceModel[2].TriggerFx.Add(new SongData.TriggerFXData { Id = 4, Param = 7 });
            var channel = new SongData.Channel { ChannelFormat = type.Name, Position = song.Channels.Count, Mixer = 0.5f };
            channel.Blocks[3] = block;
            channel.Blocks[6] = new SongData.BlockData { Pack = pack.PackId, Loop = pack.Loops[0].Id, BetterLoop = pack.Loops[0].BetterId, Slice = 0 };
            song.Channels.Add(channel);
        }
        songsMade.Add(song.UID);
        return song;
    });

    // what a song holds: channels, blocks, the blocks' automation and TriggerFX
    private static string Content(SongData s) => JsonConvert.SerializeObject(s.Channels.Select(c => new
    {
        c.ChannelFormat, c.IsMaster, c.Position, c.Mixer,
        Blocks = c.Blocks.OrderBy(b => b.Key).Select(b => new { b.Key, b.Value.Pack, b.Value.Loop, b.Value.BetterLoop, b.Value.Slice, b.Value.AutomationSystem, b.Value.SliceModel })
    }));

    [Fact]
    public void ASongSavedAsEeeReopensWithTheSameChannelsBlocksAutomationAndTriggerFx()
    {
        var song = MakeSong(InstallAndSync());
        var path = Path.Combine(host.DataHome, song.UID + ".eee");
        written.Add(path);
        var content = Content(song);

        var loaded = host.Run(g =>
        {
            song.FileSystemPath = path; // as a song opened from this file has it
            SongData.SaveSong(path, song);
            SongData.LoadSong(path, g);
            return g.MasterSong;
        });

        Assert.StartsWith("{", File.ReadAllText(path));
        Assert.NotSame(song, loaded);
        Assert.Equal(3, loaded.Channels.Count);
        Assert.Equal(content, Content(loaded));
        Assert.Equal(path, loaded.FileSystemPath);
    }

    [Fact]
    public void ASongSavedToTheLibraryReopensFromItsFileAndFromItsGzippedCloudCopy()
    {
        var song = MakeSong(InstallAndSync());
        song.Name = "Storage Song Ж"; // a letter above code point 255
        var content = Content(song);

        var (userId, remembered) = host.Run(g =>
        {
            g.MasterSong = song;
            MenuActions.CloudSave(g, "");
            return (g.ValleVio.UserId, g.UserSettings.RememberFileName);
        });

        var songs = Path.Combine(Settings.UserFolder, userId + "_Songs");
        var path = Path.Combine(songs, song.UID + ".eez");
        written.Add(path);
        Assert.Equal(PathHelper.FixPath(path), PathHelper.FixPath(remembered));
        var toc = JsonConvert.DeserializeObject<List<SongData>>(File.ReadAllText(Path.Combine(songs, "toc.dat")));
        Assert.Equal("Storage Song Ж", Assert.Single(toc, s => s.UID == song.UID).Name);
        var cloud = Path.Combine(host.DataHome, "valleVio", "users", userId.ToString(), "cloud", song.UID + ".eez");
        Assert.Equal("\u001f\u008b", File.ReadAllText(cloud)[..2]);
        foreach (var file in new[] { path, cloud })
        {
            var loaded = host.Run(g =>
            {
                g.MasterSong = null;
                SongData.LoadSong(file, g);
                return g.MasterSong;
            });
            Assert.Equal(content, Content(loaded));
        }
    }

    private static readonly FieldInfo AddedScreens = typeof(ScreenManager).GetField("addscreens", BindingFlags.NonPublic | BindingFlags.Static);

    // the screen the code just opened (taken off the screen list: the test answers it)
    private static T Opened<T>() where T : IScreen
    {
        var list = (List<IScreen>)AddedScreens.GetValue(null);
        var screen = list.OfType<T>().Last();
        list.Remove(screen);
        return screen;
    }

    [Fact]
    public void ASongUsingAPackNotOwnedShowsTheMissingProductDialogNamingIt()
    {
        InstallAndSync();
        var path = Path.Combine(host.DataHome, "missing.eee");
        written.Add(path);
        File.WriteAllText(path, "{\"Name\":\"Missing\",\"Channels\":[{\"ChannelFormat\":\"03_lead\"}]}");

        var dialog = host.Run(g => { SongData.LoadSong(path, g); return Opened<DialogScreen>(); });

        var title = MenuTests.Shown(dialog).Title;
        Assert.Equal("Missing product: Not Owned", title);
    }

    [Fact]
    public void MovingCopyingRenamingAndDeletingALibrarySongRewriteItsFileAndTheToc()
    {
        var song = MakeSong(InstallAndSync());
        song.Name = "Library Song";
        var content = Content(song);
        var userId = host.Run(g => g.ValleVio.UserId);
        var songs = PathHelper.FixPath(Settings.UserFolder + "/" + userId + "_Songs");
        List<SongData> Toc() => JsonConvert.DeserializeObject<List<SongData>>(File.ReadAllText(Path.Combine(songs, "toc.dat")));
        string FileOf(Guid uid) => Path.Combine(songs, uid + ".eez");
        var completed = 0;
        host.Run(g => MenuActions.CloudSave(g, song, ""));
        written.Add(FileOf(song.UID));

        // Move to Completed: the same file, now in folder Completed
        host.Run(g =>
        {
            FileSubMenu.ConfirmMoveSong(FileOf(song.UID), g, "Completed", () => completed++);
            Opened<DialogScreen>().ClickOkay();
        });
        Assert.Equal("Completed", SongData.GetSong(FileOf(song.UID)).Folder);
        Assert.Equal("Completed", Toc().Single(s => s.UID == song.UID).Folder);

        // Copy to Shared: a new song in folder Shared; the file copied from stays as it was
        var moved = File.ReadAllText(FileOf(song.UID));
        host.Run(g => SongData.CopySong(FileOf(song.UID), "Shared"));
        Assert.Equal(moved, File.ReadAllText(FileOf(song.UID)));
        var copy = Toc().Single(s => s.UID != song.UID && s.Name == "Library Song" && s.Folder == "Shared");
        written.Add(FileOf(copy.UID));
        songsMade.Add(copy.UID);
        Assert.Equal(content, Content(SongData.GetSong(FileOf(copy.UID))));

        // Rename: the song is saved as a new one with the new name; the old file is gone
        var entry = Toc().Single(s => s.UID == song.UID);
        var dialog = host.Run(g =>
        {
            FileSubMenu.Open(g, entry, new StateAwareInputState(), "Completed", () => completed++);
            var menu = Opened<ContextMenu>();
            var model = (ContextMenu.ContextMenuModel)typeof(ContextMenu).GetField("model", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
            model.ContextMenuItems.Single(i => i.Text == "Rename Song").Action();
            return Opened<DialogScreen>();
        });
        Assert.True(File.Exists(FileOf(song.UID))); // kept while the name is asked, so Cancel keeps the song
        host.Run(g =>
        {
            typeof(DialogScreen).GetField("textEntry", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, "Renamed Song");
            dialog.ClickOkay();
        });
        Assert.False(File.Exists(FileOf(song.UID)));
        var renamed = Toc().Single(s => s.Name == "Renamed Song" && s.UID != song.UID);
        written.Add(FileOf(renamed.UID));
        songsMade.Add(renamed.UID);
        var reopened = SongData.GetSong(FileOf(renamed.UID));
        Assert.Equal(("Renamed Song", "Completed"), (reopened.Name, reopened.Folder));
        Assert.Equal(content, Content(reopened));

        // Delete: the song goes to the trashcan: its file goes, the cloud keeps it there, and the next sync marks it in the toc
        host.Run(g =>
        {
            FileSubMenu.DeleteSong(FileOf(renamed.UID), g, () => completed++);
            Opened<DialogScreen>().ClickOkay();
        });
        Assert.False(File.Exists(FileOf(renamed.UID)));
        var cloud = Path.Combine(host.DataHome, "valleVio", "users", userId.ToString(), "cloud", renamed.UID + ".eez");
        Assert.Equal("trashcan", SongData.GetSong(cloud).Folder);
        host.Game.Library.FullSync(host.Run(g => g.ValleVio.AccessToken), host.Game, true).GetAwaiter().GetResult();
        Assert.Equal("trashcan", Toc().Single(s => s.UID == renamed.UID).Folder);
        Assert.False(File.Exists(FileOf(renamed.UID)));
        Assert.Equal(3, completed);
    }

    [Fact]
    public void TheSaveDeviceMakesTheFoldersOfARelativePathBeforeItWritesTheFile()
    {
        host.Run(g =>
        {
            g.saveDevice.Save("Songs/Saved/song.EZ5", stream => stream.WriteByte(5));
            Assert.True(g.saveDevice.StorageFile.FileExists("Songs/Saved/song.EZ5"));
        });
    }

    [Fact]
    public void WithoutASettingsFileTheDefaultsApplyAndSavedSettingsComeBackAtTheNextLoad()
    {
        host.Run(g =>
        {
            File.Delete("eee2_v1M.Settings");
            File.Delete("eee2_v1M.UserSettings");
            g.UserSettings = new UserSettings();

            g.DoLoadSettings();

            var defaults = JsonConvert.SerializeObject(new Settings());
            Assert.Equal(defaults, JsonConvert.SerializeObject(g.Settings));
            Assert.Equal(PathHelper.FixPath(Settings.UserFolder + "/packs"), g.Settings.PackStorageLocation);

            // an option toggle saves both files; the next start loads them
            g.Settings.LoopSong = false;
            g.Settings.AuditionVolume = 0.4f;
            g.UserSettings.SwapWASD = true;
            g.UserSettings.RememberFileName = "/songs/last.eez";
            g.DoSaveSettings();
            g.Settings = new Settings();
            g.UserSettings = new UserSettings();
            File.WriteAllText("packs.txt", "/elsewhere/packs");

            g.DoLoadSettings();

            Assert.Equal((false, 0.4f, "/elsewhere/packs"), (g.Settings.LoopSong, g.Settings.AuditionVolume, g.Settings.PackStorageLocation));
            Assert.Equal((true, "/songs/last.eez"), (g.UserSettings.SwapWASD, g.UserSettings.RememberFileName));
        });
    }

    [Fact]
    public void AtStartTheSequencerReopensTheRememberedSongOrTheSongGivenAsFirstArgument()
    {
        var paths = new[] { "argument", "remembered" }.Select(n => Path.Combine(host.DataHome, n + ".eee")).ToList();
        written.AddRange(paths);
        var seen = host.Run(g =>
        {
            g.NGPackStorage.ReSync(g); // as Pack Sync does before it opens the sequencer
            var before = g.UserSettings.SeenHelps;
            // the change log and welcome would pop up on the sequencer's 50th frame
            g.UserSettings.SeenHelps = new List<string>(before ?? new List<string>()) { "WELCOME", "ChangeLog___" + g.UpdateChecker.ActuallyVersionInstalled };
            foreach (var path in paths) // saving a song remembers it: the last one saved
            {
                var song = new SongData(true) { Name = Path.GetFileNameWithoutExtension(path), FileSystemPath = path };
                songsMade.Add(song.UID);
                SongData.SaveSong(path, song);
            }
            return before;
        });
        try
        {
            foreach (var (argument, opened) in new[] { (null, "remembered"), (paths[0], "argument") })
            {
                // Program passes its first argument as AutoLoadFile; Pack Sync then opens the sequencer
                host.Run(g =>
                {
                    (g.AutoLoadFile, g.MasterSong) = (argument, new SongData(true));
                    ScreenManager.AddScreen(new SequencerScreen(g.Assets));
                });
                Assert.True(host.FramesUntil(g => g.MasterSong.Name == opened), opened);
            }
        }
        finally
        {
            host.Run(g =>
            {
                (g.AutoLoadFile, g.UserSettings.SeenHelps) = (null, seen);
                ScreenManager.RemoveScreenScreensOfType<SequencerScreen>();
            });
            host.Frames(1);
        }
    }
}
