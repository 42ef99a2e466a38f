using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using selbevex.Screens;

namespace selbevex.Tests;

/// <summary>
/// The sequencer screen, created as PackSyncScreen creates it and driven by the keys a user presses:
/// each frame runs the screen's Update and then its UpdateInput with a StateAwareInputState, as ScreenManager does.
/// The song has two channels of a test pack (installed, owned through the stand-in and synced as Pack Sync does).
/// </summary>
[Collection("game")]
public class SequencerTests : IDisposable
{
    private static readonly Guid Product = new Guid("7e5e0000-0000-4000-8000-000000000000");
    private static readonly GameTime Time = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));

    private readonly GameHost host = GameHost.Instance;
    private readonly StateAwareInputState input = new StateAwareInputState();
    private readonly SequencerScreen screen;
    private readonly SongData songBefore;
    private readonly List<string> seenBefore;
    private readonly bool unsavedBefore;
    private Guid loopA, loopB, pack;

    public SequencerTests()
    {
        SyncTestPack();
        screen = host.Run(g =>
        {
            var sequencer = new SequencerScreen(g.Assets);
            ScreenManager.AddScreen(sequencer);
            return sequencer;
        });
        host.Frames(1);
        (songBefore, seenBefore, unsavedBefore) = host.Run(g => (g.MasterSong, g.UserSettings.SeenHelps, g.UnsavedChanges));
        host.Run(g =>
        {
            // the help pop-ups of the first visit are not what these tests look at
            g.UserSettings.SeenHelps = new List<string>(seenBefore ?? new List<string>())
            {
                "WELCOME", "AUTOMATION", "TRIGGERFX", "ChangeLog___" + g.UpdateChecker.ActuallyVersionInstalled
            };
            // a new song from the pack's template, as NewTemplateMenu makes it (one channel of each type here)
            g.UnsavedChanges = false;
            screen.NewSong(g);
            var types = g.NGPackStorage.ChannelTypes.Where(x => x.ProductId == Product).OrderBy(x => x.Name).ToList();
            for (int i = 0; i < types.Count; i++)
            {
                g.MasterSong.Channels.Add(new SongData.Channel
                {
                    BlueFilter = FilterDo.LowPass, RedFilter = FilterDo.RateCrush, Mixer = 0.75f,
                    ChannelFormat = types[i].Name, Position = i + 1, Id = Guid.NewGuid()
                });
            }
            screen.ClearUndo();
            screen.StoreUndo(g);
            var breaks = types.First(x => x.ChannelType == "breaks").Packs[0];
            pack = breaks.PackId;
            loopA = breaks.Loops[0].Id;
            loopB = breaks.Loops[1].Id;
        });
        Frame();
    }

    public void Dispose()
    {
        host.Run(g =>
        {
            ScreenManager.RemoveScreenScreensOfType<SequencerScreen>();
            ScreenManager.RemoveScreenScreensOfType<InsertLoopScreen>();
            ScreenManager.RemoveAllMenus();
        });
        host.Frames(1);
        host.Run(g =>
        {
            g.MasterSong = songBefore;
            g.UserSettings.SeenHelps = seenBefore;
            g.UnsavedChanges = unsavedBefore;
        });
    }

    [Fact]
    public void LoopBrowserInsertsTheWholeLoopAtTheCursor()
    {
        MoveTo(2, 1);
        Tap(Keys.L);
        host.Frames(1);
        var browser = host.Run(g => ScreenManager.GetScreenOfType<InsertLoopScreen>());
        Assert.NotNull(browser);

        Frame(browser);
        Frame(browser, Keys.Down);
        Frame(browser, Keys.Enter);

        Assert.Equal("- - B0 B1 B2 B3", Row(1));
        Assert.Equal("", Row(2));
    }

    [Fact]
    public void AfterMoveUpTheLoopBrowserInsertsIntoTheChannelTheLaneNames()
    {
        MoveTo(0, 2);
        Do(screen.MoveChannelUp); // Mixer, "Move Up": the bass channel above the breaks channel
        Tap(Keys.L);
        host.Frames(1);
        var browser = host.Run(g => ScreenManager.GetScreenOfType<InsertLoopScreen>());
        Frame(browser);
        Frame(browser, Keys.Enter);

        Assert.Equal(new[] { "tseq2_bass", "tseq2_bass" }, host.Run(g => new[]
        {
            g.MasterSong.LaneHolders[1].Channel.ChannelFormat,
            g.MasterSong.Channels.Single(c => c.Blocks.Values.Any(b => b?.Loop != null)).ChannelFormat
        }));
    }

    [Fact]
    public void MoveUpInTheMasterLanesMixerLeavesTheOrder()
    {
        Frame(Keys.M); // the cursor starts on the Master lane; holding M opens its mixer
        var mixer = host.Run(g => ((System.Collections.IEnumerable)typeof(ScreenManager).GetField("addscreens", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).OfType<MixerScreen>().Single());
        Frame(mixer, Keys.M);
        Frame(mixer, Keys.M, Keys.Up); // from the first row up to the last: Move Up, Move Down
        Frame(mixer, Keys.M);
        Frame(mixer, Keys.M, Keys.Enter);

        Assert.Equal(new[] { "master", "tseq1_breaks", "tseq2_bass" }, host.Run(g => g.MasterSong.OrderedChannels.Select(c => c.ChannelFormat)));
    }

    [Fact]
    public void WithATriggerFxLaneShownDeleteAndMoveUpActOnTheChannelTheLaneNames()
    {
        host.Run(g =>
        {
            g.MasterSong.UsingProAutomation = true;
            g.MasterSong.OrderedChannels[1].ShowTriggerFx = true; // lanes: master, breaks, breaks TFX, bass
        });
        Frame();
        Blocks(1, "A0 A1");
        Blocks(3, "B0 B1");
        MoveTo(1, 3);
        Do(screen.ClearCurrentBlock); // what holding Delete does

        Assert.Equal(("A0 A1", "B0"), (Row(1), Row(3)));
        Do(screen.MoveChannelUp); // Mixer, "Move Up"
        Assert.Equal(new[] { "master", "tseq2_bass", "tseq1_breaks" }, host.Run(g => g.MasterSong.OrderedChannels.Select(c => c.ChannelFormat)));
    }

    [Fact]
    public void AddChannelMenuAddsAChannelOfTheChosenPack()
    {
        // "+" under the headers: the channel type, then the pack of that type
        var (typeItem, packItem) = host.Run(g =>
        {
            var types = g.NGPackStorage.ChannelTypes.DistinctBy(x => x.ChannelType).Where(x => x.ChannelType != null).Select(x => x.ChannelType).ToList();
            var packs = g.NGPackStorage.ChannelTypes.Where(t => t.ChannelType == "bass").OrderBy(x => x.PrettyNameName).ToList();
            return (types.IndexOf("bass"), packs.FindIndex(x => x.ProductId == Product));
        });
        host.Run(g => screen.OpenAddChannelMenu(g, input));
        Choose(typeItem);
        Choose(packItem);

        Assert.Equal(new[] { "master", "tseq1_breaks", "tseq2_bass", "tseq2_bass" }, host.Run(g => g.MasterSong.OrderedChannels.Select(c => c.ChannelFormat)));
        Assert.Equal(3, screen.CursY);
    }

    [Fact]
    public void CopyPasteUndoAndRedoThroughTheKeys()
    {
        Blocks(1, "A0 A1 A2");
        Select(0, 1, 1, 1);
        Tap(Keys.LeftControl, Keys.C);
        MoveTo(4, 1);
        Tap(Keys.LeftControl, Keys.V);
        Assert.Equal("A0 A1 A2 - A0 A1", Row(1));

        Tap(Keys.LeftControl, Keys.Z);
        Tap(Keys.LeftControl, Keys.Z);
        Assert.Equal("A0 A1 A2", Row(1));
        Tap(Keys.LeftControl, Keys.Y);
        Tap(Keys.LeftControl, Keys.Y);
        Assert.Equal("A0 A1 A2 - A0 A1", Row(1));
    }

    [Fact]
    public void BelowAMovedChannelsTriggerFxLaneCopyTakesTheBlocksOfTheLaneSelected()
    {
        MoveTo(0, 2);
        Do(screen.MoveChannelUp);
        host.Run(g =>
        {
            g.MasterSong.UsingProAutomation = true;
            g.MasterSong.OrderedChannels[1].ShowTriggerFx = true; // lanes: master, bass, bass TFX, breaks
        });
        Frame();
        Blocks(1, "A0 A1");
        Blocks(3, "B0 B1");
        Select(0, 3, 1, 3);
        Tap(Keys.LeftControl, Keys.C);

        Assert.Equal(new[] { ((Guid?)loopB, 0), (loopB, 1) }, new[] { 0, 1 }.Select(x => (screen.CopyBuffer.CopyData[x, 0].Loop, screen.CopyBuffer.CopyData[x, 0].Slice)));
    }

    [Fact]
    public void WithNothingUnderTheCursorQuickDeleteSliceAndAutomationCutLeaveTheSong()
    {
        Blocks(1, "A0");
        MoveTo(2, 1);
        Do(screen.ClearCurrentSlice); // "Quick Delete Slice" on an empty cell
        Do(g => screen.RequestedMode = SequencerMode.AutomationEditor); // Mode menu, Automation Editor, Volume: no automation selection
        Tap(Keys.LeftControl, Keys.X);

        Assert.Equal("A0", Row(1));
        Assert.Equal(SequencerMode.AutomationEditor, screen.Mode);
    }

    [Fact]
    public void AutomationEditorRaisesTheVolumeLineOverTheSelection()
    {
        Blocks(1, "A0 A1");
        Select(0, 1, 0, 1);
        Tap(Keys.F3);
        Tap(Keys.Q); // the start of the selection one step (1/8) up; the line is smoothed to its end

        var volume = host.Run(g => g.MasterSong.LaneHolders[1].Channel.Blocks[0].AutomationSystem[0].Automation);
        Assert.Equal(new[] { 0.875f, 0.84375f, 0.8125f, 0.78125f }, volume.Select(a => a.Start));
        Assert.Equal(new[] { 0.84375f, 0.8125f, 0.78125f, 0.75f }, volume.Select(a => a.End));
        Assert.Equal(0.75f, host.Run(g => g.MasterSong.LaneHolders[1].Channel.Blocks[1].AutomationSystem[0].Automation[0].Start));
    }

    [Fact]
    public void TriggerFxEditorPitchesASliceUpTwoSemitones()
    {
        Blocks(1, "A0");
        MoveTo(0, 1);
        Tap(Keys.F2);
        for (int i = 0; i < 4; i++)
            Tap(Keys.Left); // first quarter of the first block, wherever the cursor stood in it
        Tap(Keys.Right); // second quarter of the block
        Frame(Keys.P); // hold P, then Up twice
        Frame(Keys.P, Keys.Up);
        Frame(Keys.P);
        Frame(Keys.P, Keys.Up);
        Tap(Keys.P);

        var slices = host.Run(g => g.MasterSong.LaneHolders[1].Channel.Blocks[0].SliceModel);
        Assert.Empty(slices[0].TriggerFx);
        Assert.Equal(new[] { (1, 2) }, slices[1].TriggerFx.Select(f => (f.Id, f.Param)));
        Assert.Equal(SequencerMode.TriggerFxEditor, screen.Mode);
    }

    [Fact]
    public void GridDrawsInEachEditorWithASongLoaded()
    {
        Blocks(1, "A0 A1 - B0");
        Blocks(2, "B0 B1");
        host.Run(g => g.MasterSong.LaneHolders[1].Channel.Blocks[0].SliceModel[0].TriggerFx.Add(new SongData.TriggerFXData { Id = 1, Param = 3 }));
        foreach (var key in new[] { Keys.F2, Keys.F3, Keys.F1 })
        {
            Tap(key);
            host.Frames(3);
        }

        // the channel headers in the colours of the pack's channel types: breaks green, bass blue
        var breaks = Pixel(100, Lane(1.6f));
        var bass = Pixel(100, Lane(2.6f));
        Assert.True(breaks.G > breaks.R && breaks.G > breaks.B, breaks.ToString());
        Assert.True(bass.B > bass.R && bass.B > bass.G, bass.ToString());
    }

    [Fact]
    public void SelectionSpansFromTheFirstCellToTheCursorWhicheverWayItMoves()
    {
        Select(3, 2, 1, 1);

        Assert.Equal(new Vector2(1, 1), screen.SelectStart);
        Assert.Equal(new Vector2(3, 2), screen.SelectEnd);
    }

    [Fact]
    public void CutAndCollapseMovesTheBlocksAfterTheAreaLeft()
    {
        Blocks(1, "A0 A1 A2 A3 B0 B1");
        Blocks(2, "B0 B1 B2 B3");
        Select(1, 1, 2, 1);
        Tap(Keys.LeftControl, Keys.LeftAlt, Keys.X);

        Assert.Equal("A0 A3 B0 B1", Row(1));
        Assert.Equal("B0 B1 B2 B3", Row(2));
        Assert.Equal(new[] { 1, 2 }, new[] { screen.CopyBuffer.CopyData[0, 0].Slice, screen.CopyBuffer.CopyData[1, 0].Slice });
    }

    [Fact]
    public void PasteInsertMovesTheBlocksFromTheAreaRight()
    {
        Blocks(1, "A0 A1 A2 B0");
        Blocks(2, "B0 B1 B2 B3");
        Select(1, 1, 2, 1);
        Tap(Keys.LeftControl, Keys.C);
        Do(g => screen.PasteInsert(g)); // Edit menu, "Paste - Insert"

        Assert.Equal("A0 A1 A2 A1 A2 B0", Row(1));
        Assert.Equal("B0 B1 B2 B3", Row(2));
    }

    [Fact]
    public void UndoGoesBackToTheFirstStateAndAnEditAfterUndoDropsTheUndoneEdits()
    {
        Blocks(1, "A0 A1 A2 A3");
        Clear(0);
        Clear(1);
        Do(screen.Undo);
        Clear(2);
        Clear(3);
        Do(screen.Undo);
        Assert.Equal("- A1 - A3", Row(1));
        Do(screen.Undo);
        Assert.Equal("- A1 A2 A3", Row(1));

        for (int i = 0; i < 3; i++)
            Do(screen.Undo);
        Assert.Equal("A0 A1 A2 A3", Row(1));
        Clear(3);
        Do(screen.Undo);
        Assert.Equal("A0 A1 A2 A3", Row(1));
        Do(screen.Redo);
        Do(screen.Redo);
        Assert.Equal("A0 A1 A2", Row(1));
    }

    [Fact]
    public void ChannelOptionsRemoveOnlyOnOkayAndRenameFallsBackToTheFormatName()
    {
        var bass = host.Run(g => g.MasterSong.LaneHolders[2].Channel);
        void Option(int item, params Keys[] dialogKeys) // the header's "..." button, an item, then keys in its dialog
        {
            host.Run(g => screen.OpenAdvancedChannelOptions(g, bass, input));
            Choose(item);
            foreach (var key in dialogKeys)
                Typist.Press(key);
        }

        Option(1, Enumerable.Repeat(Keys.Back, bass.Name.Length).ToArray()); // Rename Channel: the box starts with the name
        Typist.Type("Deep");
        Typist.Press(Keys.Enter);
        Assert.Equal("Deep", bass.Name);
        Option(1, Keys.Back, Keys.Back, Keys.Back, Keys.Back, Keys.Enter);
        Assert.Equal("Tseq Test / bass", bass.Name);

        Option(0, Keys.Enter); // Remove Channel asks; Cancel is selected
        Assert.Contains(bass, host.Run(g => g.MasterSong.Channels));
        Option(0, Keys.Left, Keys.Enter);
        Assert.DoesNotContain(bass, host.Run(g => g.MasterSong.Channels));
    }

    [Fact]
    public void SpeedMenuZoomKeyResetsTheZoomAndModeKeysSwitchTheEditor()
    {
        foreach (var (key, mode) in new[] { (Keys.F3, SequencerMode.AutomationEditor), (Keys.F2, SequencerMode.TriggerFxEditor), (Keys.F1, SequencerMode.LoopEditor) })
        {
            host.Run(g => screen.HorizontalZoom = screen.VerticalZoom = 0.5f); // as Ctrl/Alt + wheel leave it
            Tap(Keys.Tab);
            host.Frames(1);
            var speed = host.Run(g => ScreenManager.GetScreenOfType<SpeedMenuScreen>());
            Frame(speed, Keys.NumPad0);
            Assert.Equal((1.5f, 1.5f), (screen.HorizontalZoom, screen.VerticalZoom));
            Frame(speed, key);
            Frame();
            Assert.Equal(mode, screen.Mode);
            Assert.True(host.FramesUntil(g => ScreenManager.GetScreenOfType<SpeedMenuScreen>() == null, 5));
        }
    }

    // an edit method called as the Edit menu calls it, then the next frame
    private void Do(Action<SelbevexCoreGame> edit)
    {
        host.Run(edit);
        Frame();
    }

    private void Clear(int x)
    {
        MoveTo(x, 1);
        Do(screen.ClearCurrentBlock); // what holding Delete does
    }

    private void SyncTestPack()
    {
        if (host.Run(g => g.NGPackStorage.ChannelTypes?.Count(x => x.ProductId == Product)) == 2)
            return;
        var user = ValleVioTests.EnsureSignedIn();
        var wav = TestPack.Wav(TestPack.Tone(4410, 220, 8000));
        var files = new Dictionary<string, byte[]>();
        foreach (var type in new[] { "tseq1_breaks", "tseq2_bass" })
        {
            files[$"/{type}/000_Tseq~Tester/00_One.wav"] = wav;
            files[$"/{type}/000_Tseq~Tester/01_Two.wav"] = wav;
        }
        // the pack as the shop serves it and as Pack Sync installs it; the user owns it
        foreach (var folder in new[] { Path.Combine(host.DataHome, "valleVio", "packs"), host.Run(g => g.Settings.PackStorageLocation) })
        {
            Directory.CreateDirectory(folder);
            TestPack.Write(Path.Combine(folder, $"Tseq_Test__{Product}.toc"), files);
        }
        ValleVioTests.Grant(user, Product);
        host.Run(g => g.NGPackStorage.ReSync(g));
        Assert.Equal(2, host.Run(g => g.NGPackStorage.ChannelTypes.Count(x => x.ProductId == Product)));
    }

    // one frame of a screen with these keys held: Update, then UpdateInput, as ScreenManager runs them
    private void Frame(params Keys[] keys) => Frame(screen, keys);

    private void Frame(IInputableScreen target, params Keys[] keys) => host.Run(g =>
    {
        var state = new InputState(false)
        {
            KeyboardState = new KeyboardState(keys),
            MouseState = default,
            MouseStatePosition = new Vector2(-1, -1),
            GamePadState = GamePadState.Default
        };
        target.Update(Time, g);
        input.BeginUpdate(state);
        target.UpdateInput(Time, g, input);
        input.EndUpdate();
    });

    private void Tap(params Keys[] keys)
    {
        Frame(keys);
        Frame();
    }

    private void MoveTo(int x, int y, params Keys[] held)
    {
        while (screen.CursX != x || screen.CursY != y)
        {
            var step = screen.CursX < x ? Keys.Right : screen.CursX > x ? Keys.Left : screen.CursY < y ? Keys.Down : Keys.Up;
            Frame(held.Append(step).ToArray());
            Frame(held);
        }
    }

    // hold Shift on the first cell until the selection starts, then move to the other corner
    private void Select(int x0, int y0, int x1, int y1)
    {
        MoveTo(x0, y0);
        Thread.Sleep(250); // two Shift presses within 200 ms open the loop browser
        for (int i = 0; i < 32; i++)
            Frame(Keys.LeftShift);
        MoveTo(x1, y1, Keys.LeftShift);
        Frame();
    }

    // blocks of one lane, written as "A0 A1 -": loop A or B and the slice, "-" for no loop
    private void Blocks(int lane, string row) => host.Run(g =>
    {
        var channel = g.MasterSong.LaneHolders[lane].Channel;
        var cells = row.Split(' ');
        for (int x = 0; x < cells.Length; x++)
        {
            if (cells[x] != "-")
                g.MasterSong.SafeSetBlock(x, channel, new SongData.BlockData { Pack = pack, Loop = cells[x][0] == 'A' ? loopA : loopB, Slice = cells[x][1] - '0' }, true);
        }
        screen.ClearUndo();
        screen.StoreUndo(g);
    });

    private string Row(int lane) => host.Run(g =>
    {
        var blocks = g.MasterSong.LaneHolders[lane].Channel.Blocks;
        var last = blocks.Where(b => b.Value?.Loop != null).Select(b => b.Key).DefaultIfEmpty(-1).Max();
        return string.Join(" ", Enumerable.Range(0, last + 1).Select(x =>
            blocks.TryGetValue(x, out var b) && b?.Loop != null ? (b.Loop == loopA ? "A" : b.Loop == loopB ? "B" : "?") + b.Slice : "-"));
    });

    // the open menu: Down to the item, then Enter
    private void Choose(int item)
    {
        host.Frames(1);
        var menu = host.Run(g => ScreenManager.GetScreenOfType<ContextMenu>());
        Frame(menu);
        for (int i = 0; i < item; i++)
        {
            Frame(menu, Keys.Down);
            Frame(menu);
        }
        Frame(menu, Keys.Enter);
        host.Run(g => ScreenManager.RemoveScreenScreensOfType<ContextMenu>());
        host.Frames(1);
        Frame();
    }

    // y of a lane on screen: a 40 px bar, then lanes of 64 px times the zoom and a 4 px gap
    private int Lane(float lane) => (int)(40 + lane * (64 * screen.VerticalZoom + 4));

    private Color Pixel(int x, int y) => host.Run(g =>
    {
        var pixel = new Color[1];
        g.GraphicsDevice.GetBackBufferData(new Rectangle(x, y, 1, 1), pixel, 0, 1);
        return pixel[0];
    });
}
