using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using selbevex.Screens;
using selbevex.Screens.Menus;
using SysaZoShared;

namespace selbevex.Tests;

/// <summary>The valleVio account (sign-in, pack sync, cloud library) against the stand-in, and EasyEncryption.</summary>
[Collection("game")]
public class ValleVioTests
{
    /// <summary>The valleVio user the game signs in as.</summary>
    public const string UserName = "alice";

    private static readonly object signInGate = new object();

    /// <summary>
    /// Signs the game in as <see cref="UserName"/> the way a user does, once: the sign-in the game asks for 4 s
    /// after its start (or, if that has gone, the menu's), approved on the stand-in's /appconnection page, then
    /// frames until the code's own polling has signed in. Returns the user name. Safe to call from any test.
    /// </summary>
    public static string EnsureSignedIn()
    {
        lock (signInGate)
        {
            var host = GameHost.Instance;
            if (host.Run(g => g.ValleVio.Authenticated))
                return host.Run(g => g.ValleVio.UserName);
            if (!host.FramesUntil(g => g.ValleVio.ConnectionRequest != null, 15))
                host.Run(g => MenuActions.LogInToValleVio(g, () => new SequencerScreen(g.Assets).LoggedIn(g)));
            // approve the request the game is polling for (the start's own one may replace the menu's)
            var end = DateTime.Now.AddSeconds(60);
            while (!host.Run(g => g.ValleVio.Authenticated))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("valleVio sign-in did not complete");
                var request = host.Run(g => g.ValleVio.ConnectionRequestId);
                host.ValleVio.Http.GetAsync($"appconnection/{request}?user={UserName}").Result.EnsureSuccessStatusCode();
                host.FramesUntil(g => g.ValleVio.Authenticated || g.ValleVio.ConnectionRequestId != request, 10);
            }
            // the splash syncs the library of this user before it hands over: other tests change the user after
            host.FramesUntil(g => ScreenManager.GetScreenOfType<LoadingSplashScreen>() == null, 60);
            return host.Run(g => g.ValleVio.UserName);
        }
    }

    /// <summary>Puts a one-loop pack (breaks unless another type folder is named) on the stand-in (as the shop's pack files) and returns its product id.</summary>
    internal static Guid PublishPack(string name, string typeFolder = "01_breaks")
    {
        var id = Guid.NewGuid();
        var folder = Path.Combine(GameHost.Instance.DataHome, "valleVio", "packs");
        Directory.CreateDirectory(folder);
        TestPack.Write(Path.Combine(folder, $"{name}__{id}.toc"), new Dictionary<string, byte[]>
        {
            [$"/{typeFolder}/000_Test-Beats~Tonline/01_Beat.wav"] = TestPack.Wav(TestPack.Tone(44100, 440, 8000)),
        });
        return id;
    }

    /// <summary>Removes a pack published by <see cref="PublishPack"/> from the stand-in and from the game's pack folder.</summary>
    internal static void Unpublish(Guid id)
    {
        foreach (var folder in new[] { Path.Combine(GameHost.Instance.DataHome, "valleVio", "packs"), GameHost.Instance.Run(g => g.Settings.PackStorageLocation) })
            foreach (var f in Directory.GetFiles(folder, $"*__{id}.*"))
                File.Delete(f);
    }

    internal static void Grant(string user, Guid product) =>
        GameHost.Instance.ValleVio.Http.PostAsync($"test/grant?user={user}&product={product}", null).Result.EnsureSuccessStatusCode();

    /// <summary>Runs the Pack Sync screen's work as the splash starts it, until it has finished.</summary>
    internal static void RunPackSync()
    {
        var host = GameHost.Instance;
        var screen = host.Run(g => new PackSyncScreen(g));
        var loaded = typeof(PackSyncScreen).GetField("allLoaded", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.True(host.FramesUntil(g => (bool)loaded.GetValue(screen), 60), "pack sync did not finish");
    }

    /// <summary>Runs body with the game signed in as another (new) user of the stand-in, then signs the game back.</summary>
    private static void AsNewUser(string name, Action<Guid> body)
    {
        var host = GameHost.Instance;
        EnsureSignedIn();
        var http = host.ValleVio.Http;
        var requestId = Guid.NewGuid();
        var reply = http.PostAsync("Auth/AppConnectRequest", new StringContent(JsonConvert.SerializeObject(new { RequestId = requestId, MachineName = "second", OS = "test" }), Encoding.UTF8, "application/json")).Result;
        var connection = JsonConvert.DeserializeObject<Guid>(reply.Content.ReadAsStringAsync().Result);
        http.GetAsync($"appconnection/{requestId}?user={name}").Result.EnsureSuccessStatusCode();
        var auth = JObject.Parse(http.GetStringAsync($"Auth/AppLogIn?requestId={requestId}&connectionId={connection}").Result);
        var (token, id, types, installed, licensed) = host.Run(g => (g.ValleVio.AccessToken, g.ValleVio.UserId, g.NGPackStorage.ChannelTypes, g.NGPackStorage.InstalledPacks, g.NGPackStorage.LicensedPacks));
        host.Run(g => { g.ValleVio.AccessToken = (string)auth["AuthKey"]; g.ValleVio.UserId = (Guid)auth["UserId"]; });
        try
        {
            body((Guid)auth["UserId"]);
        }
        finally
        {
            host.Run(g =>
            {
                g.ValleVio.AccessToken = token;
                g.ValleVio.UserId = id;
                (g.NGPackStorage.ChannelTypes, g.NGPackStorage.InstalledPacks, g.NGPackStorage.LicensedPacks) = (types, installed, licensed);
            });
        }
    }

    [Fact]
    public void SignInThroughTheCodesPollingSavesTheToken()
    {
        var name = EnsureSignedIn();

        var (authenticated, token, saved) = GameHost.Instance.Run(g => (g.ValleVio.Authenticated, g.ValleVio.AccessToken, g.Settings.ECAccessToken));
        Assert.Equal(UserName, name);
        Assert.True(authenticated);
        Assert.False(string.IsNullOrEmpty(token));
        Assert.Equal(token, saved);
        Assert.Equal(token, JObject.Parse(File.ReadAllText("eee2_v1M.Settings"))["ECAccessToken"]?.ToString());
        // with no restart, the splash goes on: it leaves only when it hands over to Pack Sync
        Assert.True(GameHost.Instance.Run(g => g.Licensed == true));
        Assert.True(GameHost.Instance.FramesUntil(g => ScreenManager.GetScreenOfType<LoadingSplashScreen>() == null, 30));
    }

    [Fact]
    public void AWrongSavedTokenIsRefusedAtStartAndForgotten()
    {
        EnsureSignedIn();
        GameHost.Instance.Run(g =>
        {
            var token = g.Settings.ECAccessToken;
            try
            {
                g.ValleVio.Authenticated = false;
                g.Settings.ECAccessToken = "not-a-token-the-server-issued";
                g.DoSaveSettings();

                g.DoLoadSettings();

                Assert.False(g.ValleVio.Authenticated);
                Assert.Equal("", g.Settings.ECAccessToken);
                Assert.DoesNotContain("not-a-token", File.ReadAllText("eee2_v1M.Settings"));
            }
            finally
            {
                g.ValleVio.AccessToken = g.Settings.ECAccessToken = token;
                g.ValleVio.Authenticated = true;
                g.DoSaveSettings();
            }
        });
    }

    [Fact]
    public void PackSyncOffersNothingUntilAProductIsOwnedThenInstallsAndChecksIt()
    {
        var host = GameHost.Instance;
        var user = "packs-" + Guid.NewGuid().ToString("N");
        var product = PublishPack("Tonline_Beats");
        try
        {
            AsNewUser(user, _ =>
            {
                RunPackSync();
                host.Run(g => g.NGPackStorage.ReSync(g));
                Assert.Empty(host.Run(g => g.NGPackStorage.LicensedPacks));
                Assert.Equal(new[] { "Master" }, host.Run(g => g.NGPackStorage.ChannelTypes.Select(t => t.Name).ToList()));

                Grant(user, product);
                RunPackSync();

                var toc = Path.Combine(host.Run(g => g.Settings.PackStorageLocation), $"Tonline_Beats__{product}.toc");
                var served = File.ReadAllBytes(Path.Combine(host.DataHome, "valleVio", "packs", Path.GetFileName(toc)));
                var checksum = Convert.ToHexString(MD5.HashData(served)).ToLowerInvariant();
                Assert.Equal(served, File.ReadAllBytes(toc));
                Assert.Equal(checksum, File.ReadAllText(Path.ChangeExtension(toc, ".csm")));

                host.Run(g => g.NGPackStorage.ReSync(g));
                var breaks = host.Run(g => g.NGPackStorage.ChannelTypes.Single(t => t.ProductId == product));
                Assert.Equal("breaks", breaks.ChannelType);
                Assert.Single(breaks.Packs.Single().Loops);

                // a pack whose checksum no longer matches the server's is downloaded again
                File.WriteAllText(Path.ChangeExtension(toc, ".csm"), "stale");
                File.WriteAllBytes(toc, new byte[] { 1, 2, 3 });
                RunPackSync();
                Assert.Equal(served, File.ReadAllBytes(toc));
                Assert.Equal(checksum, File.ReadAllText(Path.ChangeExtension(toc, ".csm")));
            });
        }
        finally
        {
            Unpublish(product);
        }
    }

    [Fact]
    public void ASongSavedInOneLibraryIsSyncedIntoAnother()
    {
        var host = GameHost.Instance;
        AsNewUser("library-" + Guid.NewGuid().ToString("N"), userId =>
        {
            host.Run(g => g.NGPackStorage.ReSync(g));
            var song = host.Run(g => new SongData(true) { Name = "Cloud Song", Author = "tonline" });
            host.Run(g => new LibraryManager().SaveLocal(song, true));

            // a second install of the same account: its own user folder and library
            var secondId = Guid.NewGuid();
            host.Run(g => g.ValleVio.UserId = secondId);
            var other = new LibraryManager();
            other.FullSync(host.Run(g => g.ValleVio.AccessToken), host.Game, true).GetAwaiter().GetResult();

            var synced = Assert.Single(other.LocalSongs);
            Assert.Equal(song.UID, synced.UID);
            Assert.Equal("Cloud Song", synced.Name);
            Assert.True(synced.HasSyncToCloud);
            Assert.True(File.Exists(synced.FileSystemPath));
            Assert.Equal($"{secondId}_Songs", Path.GetFileName(Path.GetDirectoryName(synced.FileSystemPath)));
        });
    }

    [Fact]
    public void EasyEncryptionRoundTripsAndAnotherKeyDoesNotDecrypt()
    {
        var text = "{\"LicensedPacks\":[{\"Name\":\"Beats\"}]}";

        var cipher = EasyEncryption.EncryptString(text, "token-one");

        Assert.DoesNotContain("Beats", cipher);
        Assert.Equal(text, EasyEncryption.DecryptString(cipher, "token-one"));
        string other;
        try { other = EasyEncryption.DecryptString(cipher, "token-two"); }
        catch (CryptographicException) { other = null; }
        Assert.NotEqual(text, other);
    }
}
