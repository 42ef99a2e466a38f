using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using selbevex.Screens;
using selbevex.Screens.Menus;

namespace selbevex.Tests;

/// <summary>The Discord bot (DiscordManager on Discord.Net) against the Discord stand-in.</summary>
[Collection("game")]
public class DiscordTests
{
    private const ulong SongSharing = 602666529963769856, General = 396876539465302019, Pairing = 602666529963769857;

    private static void WaitForBot() =>
        Assert.True(GameHost.Instance.FramesUntil(g => g.DiscordConnected, 30), "the bot did not connect");

    private static void Post(ulong channel, string user, string discriminator, string content) =>
        GameHost.Instance.Discord.Http.PostAsync("test/post", new StringContent(JsonConvert.SerializeObject(new
        {
            channel = channel.ToString(), username = user, discriminator, content,
        }), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

    private static List<JToken> BotMessages(ulong channel) =>
        JArray.Parse(GameHost.Instance.Discord.Http.GetStringAsync($"test/messages?channel={channel}").Result)
            .Where(m => (bool)m["author"]["bot"]).ToList();

    /// <summary>Runs frames until the bot has posted more than count messages in the channel; returns its messages.</summary>
    private static List<JToken> WaitForBotMessages(ulong channel, int count, double seconds = 20)
    {
        GameHost.Instance.FramesUntil(_ => BotMessages(channel).Count > count, seconds);
        return BotMessages(channel);
    }

    private static void RegisterAs(string user, string discriminator) =>
        GameHost.Instance.Run(g => { g.UserSettings.DiscordUserName = user; g.UserSettings.DiscordDiscriminator = discriminator; });

    [Fact]
    public void TheBotConnectsWhenTheGameTakesItOver()
    {
        WaitForBot();

        Assert.Same(Solids.DiscordManager, GameHost.Instance.Run(g => g.DiscordManager));
        Assert.True((bool)JObject.Parse(GameHost.Instance.Discord.Http.GetStringAsync("test/status").Result)["connected"]);
    }

    [Fact]
    public void RegisterDiscordUserShowsAKeyAndThePostedKeySavesTheUserName()
    {
        var host = GameHost.Instance;
        WaitForBot();
        try
        {
            RegisterAs(null, null);
            host.Run(g => CloudConnectionsMenu.Open(g, new StateAwareInputState(), new SequencerScreen(g.Assets)));
            host.Frames(1);
            var menu = host.Run(g => ScreenManager.GetScreenOfType<FullScreenMenu>());
            var model = (FullScreenMenu.MenuModel)typeof(FullScreenMenu).GetField("model", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
            var register = model.MenuItems.Single(i => i.Text == "Register Discord User");
            var key = host.Run(g => g.DiscordManager.RegKey);
            Assert.Matches("^[A-Z]{6}$", key);
            Assert.Contains(key, register.SubText);
            Assert.True(register.Enabled);

            host.Run(g => register.Action());
            host.Frames(1);
            Assert.NotNull(host.Run(g => ScreenManager.GetScreenOfType<DialogScreen>()));

            Post(Pairing, "eve", "0666", "!register QQQQQQ");
            Post(Pairing, "bob", "0042", "!register " + key.ToLowerInvariant());

            Assert.True(host.FramesUntil(g => g.UserSettings.DiscordUserName != null, 20), "not registered");
            Assert.Equal(("bob", "0042"), host.Run(g => (g.UserSettings.DiscordUserName, g.UserSettings.DiscordDiscriminator)));
            Assert.Equal("bob", (string)JObject.Parse(File.ReadAllText("eee2_v1M.UserSettings"))["DiscordUserName"]);
            Assert.True(host.FramesUntil(g => ScreenManager.GetScreenOfType<DialogScreen>() == null, 5), "the key dialog stayed open");
        }
        finally
        {
            host.Run(g => { ScreenManager.RemoveAllMenus(); ScreenManager.RemoveScreenScreensOfType<DialogScreen>(); g.DiscordManager.RegisterMode = false; });
            host.Frames(1);
        }
    }

    [Fact]
    public void ACommandFromSomeoneElseIsIgnored()
    {
        var host = GameHost.Instance;
        WaitForBot();
        RegisterAs("carol", "0007");
        var before = BotMessages(General).Count;

        Post(General, "mallory", "0013", "!song");
        Post(General, "carol", "0007", "!song");

        var replies = WaitForBotMessages(General, before).Skip(before).ToList();
        var song = host.Run(g => g.MasterSong.Name + " by " + g.MasterSong.Author);
        Assert.StartsWith(song, (string)Assert.Single(replies)["content"]);
    }

    /// <summary>As the registered user, posts the command with a 4-bar song of a granted pack open; returns the file
    /// the bot's reply carries, which must end with the extension.</summary>
    private static byte[] ShareTheSong(string command, string extension)
    {
        var host = GameHost.Instance;
        WaitForBot();
        var user = ValleVioTests.EnsureSignedIn();
        RegisterAs("dave", "0001");
        var product = ValleVioTests.PublishPack("Share_Beats");
        var (song, audioCore, types, installed, licensed) = host.Run(g => (g.MasterSong, g.AudioCore, g.NGPackStorage.ChannelTypes, g.NGPackStorage.InstalledPacks, g.NGPackStorage.LicensedPacks));
        try
        {
            ValleVioTests.Grant(user, product);
            ValleVioTests.RunPackSync();
            host.Run(g =>
            {
                g.NGPackStorage.ReSync(g);
                var type = g.NGPackStorage.ChannelTypes.Single(t => t.ProductId == product);
                var pack = type.Packs.Single();
                var loop = pack.Loops.Single();
                var channel = new SongData.Channel { ChannelFormat = type.Name, Position = 1, Mixer = 0.75f, Id = Guid.NewGuid() };
                for (int i = 0; i < 4; i++)
                    channel.Blocks[i] = new SongData.BlockData { Pack = pack.PackId, Loop = loop.Id, BetterLoop = loop.BetterId, Slice = i };
                var shared = new SongData(true) { Name = "Shared Song", Author = "dave", BPM = 120 };
                shared.Channels.Add(channel);
                g.MasterSong = shared;
            });
            var before = BotMessages(SongSharing).Count;

            Post(SongSharing, "dave", "0001", command);

            var reply = WaitForBotMessages(SongSharing, before, 120).Skip(before).Single();
            Assert.Equal("Shared Song by dave [00:08]", (string)reply["content"]);
            var attachment = reply["attachments"].Single();
            Assert.EndsWith(extension, (string)attachment["filename"]);
            return host.Discord.Http.GetByteArrayAsync((string)attachment["url"]).Result;
        }
        finally
        {
            ValleVioTests.Unpublish(product);
            host.Run(g =>
            {
                (g.MasterSong, g.AudioCore) = (song, audioCore);
                (g.NGPackStorage.ChannelTypes, g.NGPackStorage.InstalledPacks, g.NGPackStorage.LicensedPacks) = (types, installed, licensed);
            });
        }
    }

    private static double Rms(float[] samples, int from, int to) =>
        Math.Sqrt(samples.Skip(from * 2).Take((to - from) * 2).Average(x => (double)x * x));

    [Fact]
    public void ShareOggPostsTheCurrentSongRenderedAsOgg()
    {
        var ogg = ShareTheSong("!shareogg", ".ogg");
        // 4 bars at 120 BPM of the pack's tone plus the renderer's 4 s tail
        using var vorbis = new NVorbis.VorbisReader(new MemoryStream(ogg), true);
        Assert.Equal(4 * 88200 + 176400, vorbis.TotalSamples);
        var samples = new float[vorbis.TotalSamples * 2];
        vorbis.ReadSamples(samples, 0, samples.Length);
        Assert.True(Rms(samples, 0, 4 * 88200) > 0.1, "the song's audio is missing");
    }

    [Fact]
    public void ShareMp3PostsTheCurrentSongRenderedAsMp3()
    {
        var mp3 = ShareTheSong("!sharemp3", ".mp3");
        // the same 4 bars plus tail: LAME's Info tag tells the decoder the encoder's delay and padding
        using var mpeg = new NLayer.MpegFile(new MemoryStream(mp3));
        var samples = new float[4 * 1024 * 1024];
        Assert.Equal(2 * (4 * 88200 + 176400), mpeg.ReadSamples(samples, 0, samples.Length));
        Assert.True(Rms(samples, 0, 4 * 88200) > 0.1, "the song's audio is missing");
        Assert.True(GameHost.Instance.FramesUntil(_ => !Directory.EnumerateFiles(".").Any(f => f.EndsWith(".mp3") || f.EndsWith(".pcm")), 15), "the .pcm or .mp3 stayed behind");
    }
}
