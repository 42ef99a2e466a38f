using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace selbevex.Tests;

/// <summary>
/// The one SelbevexCoreGame of a test run, created as Program creates it, on a thread of its own (SDL and GL
/// want one thread) and driven frame by frame. The valleVio and Discord stand-ins run on loopback and the
/// settings file points the game at them; user data goes to a temporary XDG_DATA_HOME.
/// </summary>
public sealed class GameHost
{
    private static readonly Lazy<GameHost> instance = new Lazy<GameHost>(() => new GameHost());

    private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

    public static GameHost Instance => instance.Value;

    public static bool Started => instance.IsValueCreated;

    public SelbevexCoreGame Game { get; private set; }

    public StandIn ValleVio { get; }

    public StandIn Discord { get; }

    public string DataHome { get; }

    public const string DiscordToken = "NjAyMDAwMDAwMDAwMDAwMDAx.c3RhbmQ.aW4tdG9rZW4tZm9yLXRoZS1kaXNjb3JkLXN0YW5kLWlu";

    private GameHost()
    {
        DataHome = Directory.CreateTempSubdirectory("selbevex-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        ValleVio = StandIn.ValleVio(Path.Combine(DataHome, "valleVio"));
        Discord = StandIn.Discord(Path.Combine(DataHome, "discord"));

        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        File.WriteAllText("alsoft.conf", "[wave]\nfile=" + Path.Combine(DataHome, "mix.wav") + "\n");
        File.Delete("eee2_v1M.UserSettings");
        File.WriteAllText("eee2_v1M.Settings", JsonConvert.SerializeObject(new Settings
        {
            ValleVioBaseUrl = ValleVio.Url,
            ValleVioCdnUrl = ValleVio.Url + "packs/",
            ValleVioWebUrl = ValleVio.Url,
            DiscordApiUrl = Discord.Url + "api/v10/",
            DiscordGatewayUrl = Discord.Url.Replace("http", "ws") + "gateway",
            DiscordBotToken = DiscordToken,
        }));

        Exception error = null;
        var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                Game = new SelbevexCoreGame();
                Game.RunOneFrame();
            }
            catch (Exception e)
            {
                error = e;
            }
            started.Set();
            foreach (var action in work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true, Name = "game" };
        thread.Start();
        started.Wait();
        if (error != null)
            throw error;
    }

    /// <summary>Runs code on the game's thread, between frames.</summary>
    public T Run<T>(Func<SelbevexCoreGame, T> func)
    {
        var done = new TaskCompletionSource<T>();
        work.Add(() =>
        {
            try { done.SetResult(func(Game)); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Run(Action<SelbevexCoreGame> action) => Run(g => { action(g); return true; });

    public void Frames(int count) => Run(g => { for (int i = 0; i < count; i++) g.RunOneFrame(); });

    /// <summary>Runs frames until the condition holds; false when the time ran out.</summary>
    public bool FramesUntil(Func<SelbevexCoreGame, bool> condition, double seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (Run(g => { g.RunOneFrame(); return condition(g); }))
                return true;
        }
        return false;
    }
}

/// <summary>Tests that use the game run one after another; when they have all run, the stand-ins are stopped.</summary>
[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameCollection.End>
{
    public sealed class End : IDisposable
    {
        // (a ProcessExit handler is cut short when the test runner ends the test process)
        public void Dispose()
        {
            if (!GameHost.Started)
                return;
            GameHost.Instance.ValleVio.Dispose();
            GameHost.Instance.Discord.Dispose();
            try { Directory.Delete(GameHost.Instance.DataHome, true); } catch (IOException) { }
        }
    }
}
