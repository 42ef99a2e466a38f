using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Net.Sockets;

namespace selbevex.Tests;

/// <summary>Builds and starts one of the stand-in servers of stubs/ on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process process;

    private readonly string output;

    public string Url { get; }

    public HttpClient Http { get; }

    private StandIn(string project, string dll, string dataFolder)
    {
        output = Path.Combine(Path.GetTempPath(), $"selbevex-standin-{project}-{Environment.ProcessId}");
        Run("dotnet", $"build \"{Path.Combine(RepoRoot, "stubs", project)}\" --artifacts-path \"{output}\" -v q -nologo");
        var program = Directory.GetFiles(output, dll, SearchOption.AllDirectories).First(f => f.Contains("bin"));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}/";
        Directory.CreateDirectory(dataFolder);
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{program}\" --urls http://127.0.0.1:{port} \"{dataFolder}\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        });
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("ready on"))
        {
        }
        // keep reading what it logs, so that a full pipe never stops it
        Task.Run(() => process.StandardOutput.ReadToEnd());
        Task.Run(() => process.StandardError.ReadToEnd());
        Http = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public static StandIn ValleVio(string dataFolder) => new StandIn("valleVio", "ValleVioStandIn.dll", dataFolder);

    public static StandIn Discord(string dataFolder) => new StandIn("discord", "DiscordStandIn.dll", dataFolder);

    public static string RepoRoot => typeof(StandIn).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value;

    private static void Run(string file, string arguments)
    {
        using var build = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        if (build.ExitCode != 0)
            throw new InvalidOperationException(output);
    }

    public void Dispose()
    {
        try { process.Kill(true); } catch (InvalidOperationException) { }
        try { Directory.Delete(output, true); } catch (IOException) { }
    }
}
