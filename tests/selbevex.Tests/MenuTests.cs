using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using selbevex.Helpers;
using selbevex.Helpers.CSVHelper;
using selbevex.Screens;
using selbevex.Screens.Menus;
using dorvezo.Screens;
using SolmeTro;
using MenuItem = selbevex.Screens.ContextMenu.ContextMenuModel.MenuItem;

namespace selbevex.Tests;

/// <summary>
/// Menus, dialogs and the file dialog, opened as the program opens them: a SequencerScreen (as Pack Sync
/// opens it after the licence check) takes the keys first, Esc opens the main menu, and so on.
/// </summary>
[Collection("game")]
public class MenuTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly GameHost host = GameHost.Instance;
    private readonly SequencerScreen sequencer;
    private readonly List<string> seenHelps;

    public MenuTests()
    {
        // the sign-in prompt comes up a few seconds after the start; once it is there, screens added later lie above it
        host.FramesUntil(g => g.ValleVio.ConnectionRequest != null || g.ValleVio.Authenticated);
        (sequencer, seenHelps) = host.Run(g =>
        {
            var seen = g.UserSettings.SeenHelps?.ToList();
            // the change log and welcome would pop up on the sequencer's 50th frame
            g.UserSettings.SeenHelps = new List<string>(seen ?? new List<string>()) { "WELCOME", "ChangeLog___" + g.UpdateChecker.ActuallyVersionInstalled };
            g.MasterSong = Song("Untitled");
            g.UnsavedChanges = false;
            var screen = new SequencerScreen(g.Assets);
            ScreenManager.AddScreen(screen);
            return (screen, seen);
        });
        host.Frames(2);
    }

    public void Dispose()
    {
        host.Run(g =>
        {
            ScreenManager.RemoveAllMenus();
            ScreenManager.RemoveScreenScreensOfType<FileDialogScreen>();
            ScreenManager.RemoveScreenScreensOfType<SequencerScreen>();
            g.UserSettings.SeenHelps = seenHelps;
            g.MasterSong = new SongData(true);
        });
        host.Frames(2);
    }

    // a channel's name comes from the installed packs' channel types unless it is set; no packs are installed here
    private static SongData Song(string name, string folder = null)
    {
        var song = new SongData(true) { Name = name, Folder = folder };
        song.MasterChannel.Name = "Master";
        return song;
    }

    private static List<IScreen> Screens() =>
        ((List<IScreen>)typeof(ScreenManager).GetField("screens", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).ToList();

    /// <summary>What a dialog shows (its title, body, controls list).</summary>
    internal static DialogScreen.DialogParams Shown(DialogScreen dialog) =>
        (DialogScreen.DialogParams)typeof(DialogScreen).GetField("dialogParams", Private).GetValue(dialog);

    private T Top<T>() where T : class => host.Run(g => Screens().LastOrDefault(s => s is IInputableScreen) as T);

    private List<MenuItem> TopMenuItems() => host.Run(g =>
    {
        var menu = Screens().Last(s => s is FullScreenMenu or ContextMenu);
        var model = menu.GetType().GetField("model", Private).GetValue(menu);
        return model is FullScreenMenu.MenuModel m ? m.MenuItems : ((ContextMenu.ContextMenuModel)model).ContextMenuItems;
    });

    /// <summary>Moves the selection of the menu on top to the item with that text, with the Down key.</summary>
    private MenuItem Select(string text)
    {
        var items = TopMenuItems();
        var index = items.FindIndex(i => i.Text?.Trim() == text);
        Assert.True(index >= 0, "no menu item " + text);
        var menu = Top<IScreen>();
        var selected = host.Run(g => (int)menu.GetType().GetField("selectionPosition", Private).GetValue(menu));
        for (int i = 0; i < ((index - selected) % items.Count + items.Count) % items.Count; i++)
            Typist.Press(Keys.Down);
        return items[index];
    }

    private MenuItem Choose(string text)
    {
        var item = Select(text);
        Typist.Press(Keys.Enter);
        return item;
    }

    private bool SavedUserSetting(string name) =>
        JObject.Parse(File.ReadAllText(host.Run(g => g.usersettingsfilename)))[name].Value<bool>();

    [Fact]
    public void OptionTogglesShowTheirNewStateAndAreSavedAtOnce()
    {
        Typist.Press(Keys.Escape);
        Choose("Main Options");
        Assert.IsType<FullScreenMenu>(Top<IScreen>());

        var before = host.Run(g => g.UserSettings.LoopAudition);
        var looping = Choose("Looping Audition");
        Assert.Equal(!before, looping.CheckBox);
        Assert.Equal(!before, SavedUserSetting("LoopAudition"));
        Typist.Press(Keys.Enter);
        Assert.Equal(before, looping.CheckBox);

        Choose("Display Options");
        before = host.Run(g => g.UserSettings.CompactChannels);
        var compact = Choose("Compact Channels");
        Assert.Equal(!before, compact.CheckBox);
        Assert.Equal(!before, SavedUserSetting("CompactChannels"));
        Typist.Press(Keys.Enter);
        Typist.Press(Keys.Escape);

        Choose("Playback Display");
        var show = host.Run(g => g.UserSettings.ShowAutomationInPlayback);
        var volume = TopMenuItems().Single(i => i.Text.Trim() == "Show volume auto in playback");
        Assert.Equal(show, volume.Enabled);
        var automation = Choose("Show automation in playback");
        Assert.Equal(!show, automation.CheckBox);
        Assert.Equal(!show, volume.Enabled);
        Assert.Equal(!show, SavedUserSetting("ShowAutomationInPlayback"));
        Typist.Press(Keys.Enter);
    }

    [Fact]
    public void SongOptionsNormalizeAndBpmShowTheSongsNewValues()
    {
        Typist.Press(Keys.Escape);
        Choose("Song Options");

        var normalize = Choose("Normalize");
        Assert.True(host.Run(g => g.MasterSong.Normalize));
        Assert.True(normalize.CheckBox);

        var bpm = Select("Set BPM");
        Assert.Equal(98, bpm.NumericValue);
        Typist.Press(Keys.Right);
        Typist.Press(Keys.Right);
        Assert.Equal(100, host.Run(g => g.MasterSong.BPM));
        Assert.Equal(100, bpm.NumericValue);
    }

    [Fact]
    public void BpmDialogCancelLeavesTheSongAndOkaySetsTheTypedValue()
    {
        Typist.Press(Keys.Escape);
        Choose("Song Options");
        Choose("Set BPM");
        var dialog = Top<DialogScreen>();
        Assert.NotNull(dialog);

        Typist.Type("5");
        Typist.Press(Keys.Down);  // from the text box to the buttons; Cancel is the one selected
        Typist.Press(Keys.Enter);
        Assert.DoesNotContain(dialog, host.Run(g => Screens()));
        Assert.Equal(98, host.Run(g => g.MasterSong.BPM));

        Choose("Song Options");
        Choose("Set BPM");
        Typist.Press(Keys.Back);
        Typist.Type("7");
        Typist.Press(Keys.Enter);
        Assert.Equal(97, host.Run(g => g.MasterSong.BPM));
        Typist.Press(Keys.Escape);
    }

    [Fact]
    public void EditMenuCopyThenPastePutsTheBlockAtTheCursorAndOffersUndo()
    {
        var loop = Guid.NewGuid();
        host.Run(g =>
        {
            var channel = new SongData.Channel { Position = 0, ChannelFormat = "01_breaks", Name = "Breaks" };
            channel.Blocks[0] = new SongData.BlockData { Pack = Guid.NewGuid(), Loop = loop, Slice = 0 };
            g.MasterSong.Channels.Add(channel);
            g.MasterSong.UpdateHolders();
            sequencer.CursY = 1;
            sequencer.CursX = 0;
            sequencer.SelectStart = sequencer.SelectEnd = new Vector2(0, 1);
        });
        host.Frames(1);

        Typist.Press(Keys.Enter);  // the sequencer's edit menu, at the cursor
        Assert.IsType<ContextMenu>(Top<IScreen>());
        Assert.False(TopMenuItems().Single(i => i.Text == "Undo").Enabled);
        Choose("Copy");

        host.Run(g => sequencer.CursX = 3);
        Typist.Press(Keys.Enter);
        Choose("Paste - Overwrite");
        Assert.Equal(loop, host.Run(g => g.MasterSong.SafeGetBlock(3, g.MasterSong.Channels[1])?.Loop));

        Typist.Press(Keys.Enter);
        Assert.True(TopMenuItems().Single(i => i.Text == "Undo").Enabled);
        Typist.Press(Keys.Escape);
    }

    [Fact]
    public void FileDialogListsTheSongFilesOfAFolder()
    {
        var folder = host.Run(g => PathHelper.FixPath(Settings.UserFolder + "\\" + g.ValleVio.UserId + "_Songs"));
        Directory.CreateDirectory(folder);
        var files = new Dictionary<string, SongData>
        {
            [Path.Combine(folder, "alpha.eez")] = Song("Alpha"),
            [Path.Combine(folder, "beta.eee")] = Song("Beta", "Completed"),
            [Path.Combine(folder, "gamma.txt")] = Song("Gamma"),
        };
        foreach (var file in files)
        {
            var json = JsonConvert.SerializeObject(file.Value);
            File.WriteAllText(file.Key, file.Key.EndsWith(".eez") ? Funzip.Zip(json) : json);
        }
        File.Delete(Path.Combine(folder, "toc.dat"));
        try
        {
            host.Run(g => g.Library.RefreshLocal().Wait());  // as the start does, 2 s in

            Typist.Press(Keys.LeftControl, Keys.O);  // the sequencer's Open
            var dialog = Top<FileDialogScreen>();
            Assert.NotNull(dialog);
            var names = host.Run(g => dialog.CurrentFiles.Select(f => f.Name).ToList());
            Assert.Equal(new[] { "Completed Songs", "Shared Songs", "Received Songs", "Demo Songs" }, names.Take(4));
            Assert.Contains("Alpha", names);
            Assert.DoesNotContain("Beta", names);
            Assert.DoesNotContain("Gamma", names);

            host.Run(g => dialog.RefreshFiles("Completed", g));  // what picking the folder "Completed Songs" does
            names = host.Run(g => dialog.CurrentFiles.Select(f => f.Name).ToList());
            Assert.Equal("..", names[0]);
            Assert.Contains("Beta", names);
            Assert.DoesNotContain("Alpha", names);
        }
        finally
        {
            foreach (var file in files.Keys)
                File.Delete(file);
            File.Delete(Path.Combine(folder, "toc.dat"));
            host.Run(g => g.Library.LocalSongs.RemoveAll(s => files.Values.Any(f => f.UID == s.UID)));
        }
    }

    [Fact]
    public void FilePickerSaveModeReturnsTheTypedNameWithTheFileType()
    {
        foreach (var (typed, expected) in new[] { ("first mix", "first mix.ogg"), ("Second.OGG", "Second.OGG") })
        {
            var picked = host.Run(g => MenuActions.FilePicker("Choose path for output OGG", ".ogg", "OGG Files"));
            host.Frames(1);
            Assert.NotNull(Top<FileDialogScreen>());
            Typist.Type(typed);
            Typist.Press(Keys.Enter);
            Assert.True(host.FramesUntil(g => picked.IsCompleted && !Screens().OfType<FileDialogScreen>().Any(), 5));
            Assert.Equal(PathHelper.FixPath(Path.Combine(Settings.UserFolder, expected)), picked.Result);
        }
    }

    [Fact]
    public void CsvReaderKeepsQuotedCommasQuotesAndLineBreaks()
    {
        var rows = new CsvReader(null).ReadFromContents("\uFEFFa,\"b, c\",\"say \"\"hi\"\"\"\r\n\r\n,\"two\nlines\",\n").ToList();

        Assert.Equal(3, rows.Count);
        Assert.Equal(new[] { "a", "b, c", "say \"hi\"" }, rows[0]);
        Assert.Empty(rows[1]);
        Assert.Equal(new[] { "", "two\nlines", "" }, rows[2]);
    }

    [Fact]
    public void HelpControlsGuideShowsTheShippedCsvForTheSequencer()
    {
        Typist.Press(Keys.Escape);
        Choose("Help");
        Choose("Controls (Current Screen)");
        var dialog = Top<DialogScreen>();
        var controls = Shown(dialog).ControlsList;

        host.Frames(2);  // draws every row, with its pad button looked up by name

        Assert.Contains(controls, c => c.Action == "Edit menu" && c.KBPress == "Enter" && c.Desc == "Cut, copy, paste, clear, tricks");
        Assert.All(controls, c => Assert.True(string.IsNullOrEmpty(c.Screen) || c.Screen == "SEQUENCER", c.Action));
        Typist.Press(Keys.Enter);
        Assert.DoesNotContain(dialog, host.Run(g => Screens()));
    }

    [Fact]
    public void SongPropertiesListTheCountsEachPackWithItsUsageLicenceAndTheLowest()
    {
        var user = ValleVioTests.EnsureSignedIn();
        var (beats, bass) = (ValleVioTests.PublishPack("Props_Beats"), ValleVioTests.PublishPack("Props_Bass", "02_bass"));
        var catalogue = Path.Combine(host.DataHome, "valleVio", "products.json");  // the shop's usage licences: 4 ContentCreator, 2 Charity
        File.WriteAllText(catalogue, JsonConvert.SerializeObject(new[] { new { Id = beats, ProductType = 1, UsageLicense = 4 }, new { Id = bass, ProductType = 1, UsageLicense = 2 } }));
        try
        {
            ValleVioTests.Grant(user, beats);
            ValleVioTests.Grant(user, bass);
            ValleVioTests.RunPackSync();
            host.Run(g =>
            {
                g.NGPackStorage.ReSync(g);
                foreach (var type in new[] { "01_breaks", "02_bass" })
                    g.MasterSong.Channels.Add(new SongData.Channel { ChannelFormat = type, Position = g.MasterSong.Channels.Count, Blocks = { [0] = new SongData.BlockData() } });
            });

            Typist.Press(Keys.Escape);
            Choose("Song Options");
            Choose("Song Properties");
            var body = Shown(Top<DialogScreen>()).Body;

            Assert.Contains("Channels: 3\r\nSlices: 2\r\n", body);
            Assert.Contains("     Props Beats (ContentCreator license)\r\n", body);
            Assert.Contains("     Props Bass (Charity license)\r\n", body);
            Assert.EndsWith("Resultant License: Charity license\r\n" + valleVio.valleVioCore.UsageLicenses[2], body);
            Typist.Press(Keys.Enter);
        }
        finally
        {
            File.Delete(catalogue);
            ValleVioTests.Unpublish(beats);
            ValleVioTests.Unpublish(bass);
            host.Run(g => g.NGPackStorage.ReSync(g));
        }
    }

    [Fact]
    public void YouTubeExportSendsTheSavedSongToTheUsersUploadsThenWaitsTwentyMinutes()
    {
        ValleVioTests.EnsureSignedIn();
        var path = Path.Combine(host.DataHome, "tube.eee");
        var (song, userId) = host.Run(g =>
        {
            g.MasterSong = Song("Tube");
            g.MasterSong.FileSystemPath = path;
            g.MasterSong.Channels.Add(new SongData.Channel { Position = 1, ChannelFormat = "01_breaks", Name = "Breaks", Blocks = { [0] = new SongData.BlockData { Pack = Guid.NewGuid(), Loop = Guid.NewGuid() } } });
            return (g.MasterSong, g.ValleVio.UserId);
        });
        File.WriteAllText(path, JsonConvert.SerializeObject(song));
        try
        {
            Typist.Press(Keys.Escape);
            Choose("Song Options");
            Choose("Export");
            Choose("Export to SelbevexUploads YouTube");
            Typist.Press(Keys.Left);  // from Cancel to Okay
            Typist.Press(Keys.Enter);

            var kept = Directory.GetFiles(Path.Combine(host.DataHome, "valleVio", "users", userId.ToString(), "youtube"), $"*_{song.UID}.eez");
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(Assert.Single(kept)));
            Choose("Export");
            Assert.False(Select("Export to SelbevexUploads YouTube").Enabled);
        }
        finally
        {
            Settings.LastYoutubeUpload = null;
            File.Delete(path);
        }
    }

    [Fact]
    public void LogOutClearsTheTokenFromBothSettingsFilesSoTheNextLoadIsSignedOut()
    {
        ValleVioTests.EnsureSignedIn();
        var token = host.Run(g => g.Settings.ECAccessToken);
        try
        {
            Typist.Press(Keys.Escape);
            Choose("Cloud Connections");
            Choose("Log out of selbevex central");

            Assert.All(new[] { "eee2_v1M.Settings", "eee2_v1M.UserSettings" }, f => Assert.Null((string)JObject.Parse(File.ReadAllText(f))["ECAccessToken"]));
            host.Run(g => g.DoLoadSettings());  // as the next start loads them: no token, so the start asks for the sign-in
            Assert.False(host.Run(g => g.ValleVio.Authenticated));
        }
        finally
        {
            // the saved token back: the settings load signs in with it, as at a start after a sign-in
            host.Run(g => { g.Settings.ECAccessToken = token; g.DoSaveSettings(); g.DoLoadSettings(); });
        }
        Assert.True(host.Run(g => g.ValleVio.Authenticated && g.Licensed == true));
    }
}
