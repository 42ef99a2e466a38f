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
}
