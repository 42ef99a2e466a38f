using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using selbevex.Screens;

namespace selbevex.Tests;

[Collection("game")]
public class StartTests
{
    [Fact]
    public void GameStartsUnderXvfbAndShowsTheSplash()
    {
        var host = GameHost.Instance;

        host.Frames(5);

        // the splash stays until a sign-in has licensed the game (ValleVioTests: it then hands over to Pack Sync)
        Assert.True(host.Run(g => ScreenManager.GetScreenOfType<LoadingSplashScreen>() != null || g.Licensed == true));
        Assert.True(host.Run(g => g.Window.ClientBounds.Width) > 0);
        Assert.NotNull(host.Run(g => g.NGPackStorage));
    }

    [Fact]
    public void UpdateCheckTellsOfAnotherVersionOfTheProgramFileOnly()
    {
        var host = GameHost.Instance;
        var program = typeof(UpdateChecker).Assembly.Location;
        string[] Told() => host.Run(g =>
        {
            g.UpdateChecker.CheckRun();  // as Update does every 60 s
            return ProgressManager.Progresses.Where(p => p.Text == "A new version is installed").Select(p => p.SubText).ToArray();
        });
        // the program file of another build, as an installer leaves it: version 9 (its assembly row's major number)
        var other = File.ReadAllBytes(program);
        using (var pe = new PEReader(new MemoryStream(other)))
            other[pe.PEHeaders.MetadataStartOffset + pe.GetMetadataReader().GetTableMetadataOffset(TableIndex.Assembly) + 4] = 9;

        // earlier alerts gone first
        Assert.True(host.FramesUntil(g => ProgressManager.Progresses.Count == 0));
        Assert.Empty(Told());
        File.Move(program, program + ".running");  // the running program keeps its file
        try
        {
            File.WriteAllBytes(program, other);
            Assert.Equal(new[] { "Restart selbevex to use version 9.0.0.0" }, Told());
        }
        finally
        {
            File.Move(program + ".running", program, true);
        }
    }

    [Fact]
    public void AnAlertShowsWhileAProgressWithoutASubtextIsOnScreen()
    {
        Assert.True(GameHost.Instance.Run(g =>
        {
            using var loading = new ProgressManager.ProgressInstance { Text = "Loading Loops", MaxValue = 1 }; // as NGPackStorage shows it
            Messaging.NewMessage("Logged back in", "Welcome back", null);
            return ProgressManager.Progresses.Any(p => p.Text == "Logged back in");
        }));
    }
}
