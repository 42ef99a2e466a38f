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

        Assert.NotNull(host.Run(g => ScreenManager.GetScreenOfType<LoadingSplashScreen>()));
        Assert.True(host.Run(g => g.Window.ClientBounds.Width) > 0);
        Assert.NotNull(host.Run(g => g.NGPackStorage));
    }
}
