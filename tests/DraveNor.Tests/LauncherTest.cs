using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraveNor.Tests;

// Each test gets the stand-in server on a free loopback port, the five settings pointing at it
// and a fresh launcher root (XDG_CONFIG_HOME) for LauncherServices and its log.
public abstract class LauncherTest : IAsyncLifetime
{
    private readonly string _home = Directory.CreateTempSubdirectory("dravenor-").FullName;

    protected WebApplication Server { get; private set; } = null!;

    protected LauncherServices Services { get; private set; } = null!;

    protected static string Data(string path) => Path.Combine(AppContext.BaseDirectory, "data", path);

    protected string Root(string path) => Path.Combine(Services.RootDir, path);

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        // Port 0 lets the system pick a free port, so the real address is only known from
        // Server.Urls after StartAsync.
        Server = GameServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await Server.StartAsync();
        var url = Server.Urls.Single();
        Environment.SetEnvironmentVariable("DRAVENOR_BASE_URL", url + "/server/");
        Environment.SetEnvironmentVariable("DRAVENOR_MOJANG_MANIFEST_URL", url + "/mojang/version_manifest_v2.json");
        Environment.SetEnvironmentVariable("DRAVENOR_FABRIC_META_URL", url + "/fabric");
        Environment.SetEnvironmentVariable("DRAVENOR_ASSETS_URL", url + "/resources");
        Environment.SetEnvironmentVariable("DRAVENOR_JAVA_DOWNLOAD_URL", url + "/java/jre.zip");
        Services = new LauncherServices();
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Recorder stores each report in order at the moment it is made, so tests can inspect the
    /// reports right after an awaited call.
    /// </summary>
    protected sealed class Recorder : IProgress<DownloadProgress>
    {
        public List<DownloadProgress> Reports { get; } = new();

        public void Report(DownloadProgress value) => Reports.Add(value);
    }
}
