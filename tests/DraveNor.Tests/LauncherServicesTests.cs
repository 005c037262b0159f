namespace DraveNor.Tests;

public class LauncherServicesTests : LauncherTest
{
    [Fact]
    public async Task ConfigComesFromTheServer()
    {
        var config = await Services.GetConfigAsync();

        Assert.Equal("mc.dravenor.example", config.ServerAddress);
        // The port is chosen at startup, so the expected API URL is built from Server.Urls; an
        // empty LastConnectionError marks a successful fetch.
        Assert.Equal(Server.Urls.Single() + "/server/api", config.ApiBaseUrl);
        Assert.Equal("", Services.LastConnectionError);
    }

    [Fact]
    public async Task ConfigFallsBackToDefaultsWithNothingListening()
    {
        // With nothing listening, GetConfigAsync must not throw: it returns a default
        // LauncherConfig and records why the fetch failed.
        await Server.StopAsync();

        var config = await Services.GetConfigAsync();

        Assert.Equal(new LauncherConfig().ServerAddress, config.ServerAddress);
        Assert.NotEqual("", Services.LastConnectionError);
    }

    [Fact]
    public async Task ThemeBackgroundsAreSavedWithTheirExtension()
    {
        var config = await Services.GetConfigAsync();
        // Clearing the login URL checks that a missing background gives a null path instead of a
        // download, while the splash image is saved under theme with its .png extension.
        config.LoginBackgroundUrl = null;

        var paths = await Services.EnsureThemeAssetsAsync(config);

        Assert.Equal(Root("theme/splash-background.png"), paths.SplashBackground);
        Assert.Equal(File.ReadAllBytes(Data("server/theme/launcher-background.png")), File.ReadAllBytes(paths.LauncherBackground!));
        Assert.Null(paths.LoginBackground);
    }

    /// <summary>
    /// Here 10 must beat 9 as a number, not as text, where '1' sorts before '9'. Equal versions are
    /// not newer, and when the numbers are equal the suffixes decide, with beta after alpha.
    /// </summary>
    [Theory]
    [InlineData("1.0.10", "1.0.9", true)]
    [InlineData("1.0.68", "1.0.68", false)]
    [InlineData("1.0.68-beta", "1.0.68-alpha", true)]
    public void IsNewerVersionComparesNumbersThenText(string latest, string current, bool expected)
    {
        Assert.Equal(expected, LauncherServices.IsNewerVersion(latest, current));
    }

    [Fact]
    public async Task LauncherUpdateIsDownloaded()
    {
        var info = await Services.GetLauncherVersionAsync();

        var setupPath = await Services.DownloadLauncherUpdateAsync(info, new Recorder());

        // The served version file is expected to carry the launcher's own current version, and the
        // saved setup must match the served one byte for byte.
        Assert.Equal(LauncherSettings.CurrentVersion, info.Version);
        Assert.Equal(File.ReadAllBytes(Data("server/launcher/DraveNorSetup.exe")), File.ReadAllBytes(setupPath));
    }

    [Fact]
    public async Task LauncherUpdateWithWrongSha256ThrowsAndLeavesNoFile()
    {
        var info = await Services.GetLauncherVersionAsync();
        info.Sha256 = new string('0', 64);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Services.DownloadLauncherUpdateAsync(info, new Recorder()));

        Assert.Contains("SHA256", error.Message);
        Assert.Empty(Directory.GetFiles(Root("launcher/updates")));
    }

    [Fact]
    public async Task ClientFilesAreWrittenOnce()
    {
        var manifest = await Services.GetManifestAsync(await Services.GetConfigAsync());
        await Services.InstallOrUpdateAsync(manifest, new Recorder(), default);
        var second = new Recorder();

        // The second run finds the files the first one wrote, so its only progress report must be
        // the single 'Guncel' entry.
        await Services.InstallOrUpdateAsync(manifest, second, default);

        Assert.Equal(2, manifest.Files.Count);
        Assert.All(manifest.Files, file => Assert.Equal(File.ReadAllBytes(Data("server/client/files/" + file.Path)), File.ReadAllBytes(Root(file.Path))));
        Assert.Equal("Guncel", Assert.Single(second.Reports).FileName);
    }

    [Fact]
    public async Task ManifestPathOutsideTheRootIsRefused()
    {
        // This URL is never fetched: a path that climbs out of the root must be refused before any
        // download starts.
        var manifest = new ClientManifest { Files = [new ManifestFile { Path = "../outside.txt", Url = "unused", Sha256 = "00", Size = 1 }] };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Services.InstallOrUpdateAsync(manifest, new Recorder(), default));

        Assert.Contains("guvenli degil", error.Message);
    }

    [Fact]
    public async Task RuntimeIsInstalledThenReusedWithTheServerGone()
    {
        var config = await Services.GetConfigAsync();
        await Services.EnsureMinecraftRuntimeAsync(config, new Recorder(), default);

        Assert.True(File.Exists(Root("launcher/runtime/jdk21/bin/javaw.exe")));
        Assert.True(File.Exists(Root("versions/1.21.1/1.21.1.json")));
        Assert.True(File.Exists(Root("versions/fabric-loader-0.16.14-1.21.1/fabric-loader-0.16.14-1.21.1.json")));
        Assert.True(File.Exists(Root("versions/1.21.1/1.21.1.jar")));
        Assert.True(File.Exists(Root("libraries/com/mojang/brigadier/1.3.10/brigadier-1.3.10.jar")));
        Assert.True(File.Exists(Root("libraries/net/fabricmc/fabric-loader/0.16.14/fabric-loader-0.16.14.jar")));
        Assert.False(File.Exists(Root("libraries/ca/weblite/java-objc-bridge/1.1/java-objc-bridge-1.1.jar")));
        // The asset object sits in a folder named after the first two characters of its name,
        // while java-objc-bridge must not be installed.
        Assert.True(File.Exists(Root("assets/objects/d8/d8e19897f4ef7c16c5b4921b30ab0829558c277b")));
        Assert.True(File.Exists(Root("natives/1.21.1/lwjgl.dll")));

        // With the server gone, a second call must succeed from what the first call installed, and
        // report that both the Minecraft and Fabric caches were used.
        await Server.StopAsync();
        var offline = new Recorder();
        await Services.EnsureMinecraftRuntimeAsync(config, offline, default);

        Assert.Contains(offline.Reports, report => report.FileName == "Minecraft runtime cache kullaniliyor");
        Assert.Contains(offline.Reports, report => report.FileName == "Fabric cache kullaniliyor");
    }

    [Fact]
    public async Task LoginTokenIsValidUntilLogout()
    {
        var config = await Services.GetConfigAsync();

        var login = await Services.LoginAsync(config, "oyuncu", "sifre123", false);

        Assert.True(login.Success);
        Assert.True((await Services.CheckTokenAsync(config, login.Token)).Valid);
        // Logout removes the token from the server's store, so the same token then checks as
        // invalid.
        await Services.LogoutAsync(config, login.Token);
        Assert.False((await Services.CheckTokenAsync(config, login.Token)).Valid);
    }

    [Fact]
    public async Task WrongPasswordGivesTheServerMessage()
    {
        var login = await Services.LoginAsync(await Services.GetConfigAsync(), "oyuncu", "yanlis", false);

        Assert.False(login.Success);
        // The message in the server's 401 reply must reach the caller unchanged.
        Assert.Equal("Kullanici adi veya sifre hatali.", login.Message);
    }

    [Fact]
    public async Task GameStartsOnceWithServerUsernameAndToken()
    {
        var config = await Services.GetConfigAsync();
        // Starting before the runtime is installed must throw; its message is checked only after
        // the game exits.
        var notReady = Assert.Throws<InvalidOperationException>(() => Services.StartMinecraft(config, "oyuncu", "token"));
        await Services.EnsureMinecraftRuntimeAsync(config, new Recorder(), default);
        var token = (await Services.LoginAsync(config, "oyuncu", "sifre123", false)).Token;

        using var game = Services.StartMinecraft(config, "oyuncu", token)!;
        Assert.True(Services.IsMinecraftClientRunning(out var pid));
        Assert.Equal(game.Id, pid);
        // A second start while the first process is still running must throw rather than launch
        // another client.
        var running = Assert.Throws<InvalidOperationException>(() => Services.StartMinecraft(config, "oyuncu", token));
        await game.WaitForExitAsync();

        Assert.Contains("hazirlanmadi", notReady.Message);
        Assert.Contains("zaten acik", running.Message);
        // The arguments are read back from game-args.txt in the root. They must include Fabric's
        // Knot client main class, the username, the configured server as the quick-play target, a
        // width of 1280 and no demo flag.
        var args = File.ReadAllLines(Root("game-args.txt"));
        Assert.Contains("net.fabricmc.loader.impl.launch.knot.KnotClient", args);
        Assert.Equal("oyuncu", args[Array.IndexOf(args, "--username") + 1]);
        Assert.Equal(config.ServerAddress, args[Array.IndexOf(args, "--quickPlayMultiplayer") + 1]);
        Assert.DoesNotContain("--demo", args);
        Assert.Equal("1280", args[Array.IndexOf(args, "--width") + 1]);
        Assert.Contains("-Drithiamc.launcherToken=" + token, args);
        Assert.Contains("lastServer:" + config.ServerAddress, File.ReadAllLines(Root("options.txt")));
        // The token reaches the game as a system property, but the launcher log may show it only
        // as <redacted>.
        var log = File.ReadAllText(Path.Combine(LauncherLog.LogDir, "launcher.log"));
        Assert.Contains("-Drithiamc.launcherToken=<redacted>", log);
        Assert.DoesNotContain(token, log);
    }

    [Fact]
    public async Task ResetInstallDataKeepsOnlyTheLogs()
    {
        var config = await Services.GetConfigAsync();
        await Services.InstallOrUpdateAsync(await Services.GetManifestAsync(config), new Recorder(), default);

        Services.ResetInstallData();

        // Only the log folder survives the reset, which also shows that LogDir sits directly
        // inside RootDir in this setup.
        Assert.Equal([LauncherLog.LogDir], Directory.GetFileSystemEntries(Services.RootDir));
    }

    [Fact]
    public async Task AllEndpointsOfTheServerAreReachable()
    {
        var results = await Services.TestEndpointsAsync();

        // Four endpoints are probed, and each result's URL becomes the failure message.
        Assert.Equal(4, results.Count);
        Assert.All(results, result => Assert.True(result.Success, result.Url));
    }
}
