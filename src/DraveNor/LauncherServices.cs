/*
 * Prepares and launches a Fabric-based Minecraft client from a per-user folder under roaming
 * AppData. It fetches launcher config, theme images, the manifest and update metadata over one
 * shared HttpClient, downloads client files and checks their SHA-256, and installs a Java 21
 * runtime. The expected order is GetConfigAsync, then GetManifestAsync and InstallOrUpdateAsync,
 * then EnsureMinecraftRuntimeAsync, which stores the launch info that StartMinecraft requires.
 * StartMinecraft builds the JVM and game command line from vanilla and Fabric argument templates
 * and writes the child PID to a lock file, so a second launch is refused while that process runs.
 * Login, token check and logout call PHP endpoints under the config's API base URL.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraveNor;

public sealed class LauncherServices
{
    /// <summary>
    /// A minimum, not an exact match: IsUsableJava accepts any major version at or above this, so a
    /// Java 22 runtime also passes.
    /// </summary>
    private const int RequiredJavaMajorVersion = 21;
    /// <summary>
    /// Read from the environment on every access, so setting DRAVENOR_JAVA_DOWNLOAD_URL replaces
    /// the default archive location. Whatever it points to is treated as a zip that holds a
    /// bin\javaw.exe.
    /// </summary>
    private static string JavaRuntimeDownloadUrl => Environment.GetEnvironmentVariable("DRAVENOR_JAVA_DOWNLOAD_URL") ?? "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jre/hotspot/normal/eclipse?project=jdk";
    /// <summary>
    /// NormalizeLauncherUrl rewrites any occurrence of this prefix in server-supplied URLs to
    /// CurrentLauncherBaseUrl.
    /// </summary>
    private const string LegacyLauncherBaseUrl = "https://legacy-downloads.example/client";
    private const string CurrentLauncherBaseUrl = "https://downloads.example/client";

    /// <summary>
    /// Every request here goes through this one client, and it is also handed to
    /// MinecraftRuntimeInstaller.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Case-insensitive property matching lets server JSON use any casing. The same options are
    /// passed to MinecraftRuntimeInstaller.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Null until EnsureMinecraftRuntimeAsync completes on this instance. StartMinecraft throws
    /// while it is null, so the runtime step must run first.
    /// </summary>
    private MinecraftLaunchInfo? _launchInfo;

    /// <summary>
    /// Base folder for every installed file: manifest targets, libraries, assets, options.txt,
    /// theme images, the Java runtime and the client lock all live below it.
    /// </summary>
    public string RootDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ".rithiamc");

    /// <summary>
    /// Holds the message of the last failed config or manifest download. A later success does not
    /// clear it.
    /// </summary>
    public string LastConnectionError { get; private set; } = "";

    /// <summary>
    /// Holds, as plain text, the PID of the game started by StartMinecraft.
    /// IsMinecraftClientRunning reads it back.
    /// </summary>
    private string ClientLockPath => Path.Combine(RootDir, "launcher", "client.lock");

    /// <summary>
    /// Never throws. Any network or JSON failure is logged, recorded in LastConnectionError and
    /// answered with a default LauncherConfig, so callers must cope with default values. On success
    /// the legacy URL prefix is rewritten before the config is returned.
    /// </summary>
    public async Task<LauncherConfig> GetConfigAsync()
    {
        try
        {
            LauncherLog.Info("Launcher config indiriliyor: " + LauncherSettings.LauncherConfigUrl);
            var json = await _http.GetStringAsync(LauncherSettings.LauncherConfigUrl);
            var config = JsonSerializer.Deserialize<LauncherConfig>(json, _jsonOptions) ?? new LauncherConfig();
            NormalizeLauncherUrls(config);
            return config;
        }
        catch (Exception ex)
        {
            LastConnectionError = ex.Message;
            LauncherLog.Error("Launcher config indirilemedi.", ex);
            return new LauncherConfig();
        }
    }

    /// <summary>
    /// Downloads the three backgrounds one after another into RootDir\theme. Each returned path is
    /// null when its URL is missing, invalid or failed to download, so one bad image does not stop
    /// the others.
    /// </summary>
    public async Task<ThemeAssetPaths> EnsureThemeAssetsAsync(LauncherConfig config, CancellationToken cancellationToken = default)
    {
        var themeDir = Path.Combine(RootDir, "theme");
        Directory.CreateDirectory(themeDir);

        var splash = await DownloadThemeAssetAsync(config.SplashBackgroundUrl, Path.Combine(themeDir, "splash-background"), cancellationToken);
        var login = await DownloadThemeAssetAsync(config.LoginBackgroundUrl, Path.Combine(themeDir, "login-background"), cancellationToken);
        var launcher = await DownloadThemeAssetAsync(config.LauncherBackgroundUrl, Path.Combine(themeDir, "launcher-background"), cancellationToken);
        return new ThemeAssetPaths(splash, login, launcher);
    }

    private async Task<string?> DownloadThemeAssetAsync(string? url, string outputBasePath, CancellationToken cancellationToken)
    {
        // A blank or relative URL ends here with null, before any file is touched.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        try
        {
            // The file type comes only from the URL path. Anything other than jpg, jpeg or png is
            // saved as .jpg, so a URL ending in .webp yields splash-background.jpg.
            var extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (extension is not ".jpg" and not ".jpeg" and not ".png")
            {
                extension = ".jpg";
            }

            var outputPath = outputBasePath + extension;
            // Removes copies saved under other extensions, such as an old login-background.png
            // when the new file is .jpg, so one image per base name remains. This runs before the
            // download, so a failed download leaves no image with a different extension behind.
            foreach (var staleFile in Directory.GetFiles(Path.GetDirectoryName(outputBasePath)!, Path.GetFileName(outputBasePath) + ".*"))
            {
                if (!string.Equals(staleFile, outputPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(staleFile);
                }
            }

            LauncherLog.Info("Tema gorseli indiriliyor: " + url);
            // The whole image is buffered in memory and then written in one step.
            var bytes = await _http.GetByteArrayAsync(uri, cancellationToken);
            await File.WriteAllBytesAsync(outputPath, bytes, cancellationToken);
            return outputPath;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Tema gorseli indirilemedi: " + url, ex);
            return null;
        }
    }

    /// <summary>
    /// Unlike GetConfigAsync, a failure here is wrapped in InvalidOperationException and thrown, so
    /// the caller decides how to treat an unreachable version endpoint. A null JSON body yields a
    /// default LauncherVersionInfo.
    /// </summary>
    public async Task<LauncherVersionInfo> GetLauncherVersionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            LauncherLog.Info("Launcher surum kontrolu: " + LauncherSettings.LauncherVersionUrl);
            await using var stream = await _http.GetStreamAsync(LauncherSettings.LauncherVersionUrl, cancellationToken);
            var info = await JsonSerializer.DeserializeAsync<LauncherVersionInfo>(stream, _jsonOptions, cancellationToken);
            return info ?? new LauncherVersionInfo();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Launcher surum bilgisi alinamadi.", ex);
            throw new InvalidOperationException("Launcher guncelleme bilgisi alinamadi.", ex);
        }
    }

    /// <summary>
    /// Compares as System.Version when both strings parse, so 1.10.0 beats 1.9.0. Otherwise it
    /// falls back to an ordinal, case-insensitive string compare, where v1.10 sorts below v1.9
    /// because '1' comes before '9'.
    /// </summary>
    public static bool IsNewerVersion(string latestVersion, string currentVersion)
    {
        if (Version.TryParse(latestVersion, out var latest) && Version.TryParse(currentVersion, out var current))
        {
            return latest > current;
        }

        return string.Compare(latestVersion, currentVersion, StringComparison.OrdinalIgnoreCase) > 0;
    }

    public async Task<string> DownloadLauncherUpdateAsync(
        LauncherVersionInfo versionInfo,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken = default)
    {
        // An explicit DownloadUrl wins, after legacy prefix rewriting. Otherwise the URL is built
        // from the public base and File; with a blank File the URL ends in /launcher/.
        var downloadUrl = string.IsNullOrWhiteSpace(versionInfo.DownloadUrl)
            ? $"{LauncherSettings.LauncherPublicBaseUrl.TrimEnd('/')}/launcher/{versionInfo.File}"
            : NormalizeLauncherUrl(versionInfo.DownloadUrl);

        var fileName = string.IsNullOrWhiteSpace(versionInfo.File) ? "DraveNorSetup.exe" : versionInfo.File;
        var updateDir = Path.Combine(RootDir, "launcher", "updates");
        Directory.CreateDirectory(updateDir);
        var extension = Path.GetExtension(fileName);
        // A UTC timestamp in yyyyMMddHHmmss form goes before the extension. Each download
        // therefore gets its own name and does not overwrite an earlier installer.
        var setupFileName = Path.GetFileNameWithoutExtension(fileName) + "-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") + extension;
        var setupPath = Path.Combine(updateDir, setupFileName);

        LauncherLog.Info("Launcher guncellemesi indiriliyor: " + downloadUrl);
        using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length header the total is 0, and CopyWithProgressAsync then reports
        // 100 percent for every chunk.
        var total = response.Content.Headers.ContentLength ?? 0;

        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var destination = File.Create(setupPath))
        {
            // The copy loop reports unconditionally, so a null progress is replaced with a
            // Progress instance that has no handler.
            await CopyWithProgressAsync(source, destination, fileName, 0, total, progress ?? new Progress<DownloadProgress>(), cancellationToken);
        }

        // A Size of 0 or less skips the length check.
        if (versionInfo.Size > 0 && new FileInfo(setupPath).Length != versionInfo.Size)
        {
            TryDeleteFile(setupPath);
            LauncherLog.Error("Launcher guncellemesi boyut dogrulamasi basarisiz: " + fileName);
            throw new InvalidOperationException("Launcher guncellemesi boyut dogrulamasi basarisiz.");
        }

        // Checked only when a hash is given, since MatchesHashAsync treats a blank expected hash
        // as a mismatch.
        if (!string.IsNullOrWhiteSpace(versionInfo.Sha256) && !await MatchesHashAsync(setupPath, versionInfo.Sha256, cancellationToken))
        {
            TryDeleteFile(setupPath);
            LauncherLog.Error("Launcher guncellemesi SHA256 dogrulamasi basarisiz: " + fileName);
            throw new InvalidOperationException("Launcher guncellemesi SHA256 dogrulamasi basarisiz.");
        }

        LauncherLog.Info("Launcher guncellemesi indirildi: " + setupPath);
        return setupPath;
    }

    /// <summary>
    /// Starts the downloaded setup through the shell with /CURRENTUSER and returns at once, without
    /// waiting for it.
    /// </summary>
    public void RunLauncherUpdate(string setupPath)
    {
        LauncherLog.Info("Launcher setup baslatiliyor: " + setupPath);
        Process.Start(new ProcessStartInfo
        {
            FileName = setupPath,
            UseShellExecute = true,
            Arguments = "/CURRENTUSER"
        });
    }

    /// <summary>
    /// ClientManifestUrl may also be a local file path. An existing file is read directly, and read
    /// errors there are not wrapped. Remote failures set LastConnectionError and throw
    /// InvalidOperationException, and a null JSON body gives an empty ClientManifest.
    /// </summary>
    public async Task<ClientManifest> GetManifestAsync(LauncherConfig config)
    {
        if (File.Exists(config.ClientManifestUrl))
        {
            var localJson = await File.ReadAllTextAsync(config.ClientManifestUrl);
            return JsonSerializer.Deserialize<ClientManifest>(localJson, _jsonOptions) ?? new ClientManifest();
        }

        try
        {
            LauncherLog.Info("Manifest indiriliyor: " + config.ClientManifestUrl);
            var json = await _http.GetStringAsync(config.ClientManifestUrl);
            return JsonSerializer.Deserialize<ClientManifest>(json, _jsonOptions) ?? new ClientManifest();
        }
        catch (Exception ex)
        {
            LastConnectionError = ex.Message;
            LauncherLog.Error("Manifest indirme hatasi.", ex);
            throw new InvalidOperationException("Guncelleme sunucusuna baglanilamadi. Internet baglantinizi veya PrivirenMC sunucularini kontrol edin.", ex);
        }
    }

    /// <summary>
    /// Probes four fixed endpoints from LauncherSettings one at a time, not the URLs in a
    /// downloaded config. Each endpoint yields exactly one result: the status code and reason on a
    /// response, or the exception message on failure. Network errors therefore never escape this
    /// method.
    /// </summary>
    public async Task<List<EndpointTestResult>> TestEndpointsAsync()
    {
        var endpoints = new List<(string Name, string Url)>
        {
            ("launcher-version.json", LauncherSettings.LauncherVersionUrl),
            ("manifest.json", LauncherSettings.ClientManifestUrl),
            ("status.php", LauncherSettings.ApiBaseUrl + "/status.php"),
            ("launcher-config.php", LauncherSettings.LauncherConfigUrl)
        };

        var results = new List<EndpointTestResult>();
        foreach (var endpoint in endpoints)
        {
            try
            {
                using var response = await _http.GetAsync(endpoint.Url);
                results.Add(new EndpointTestResult(endpoint.Name, endpoint.Url, response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.ReasonPhrase}"));
                LauncherLog.Info($"Endpoint test: {endpoint.Url} => {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                results.Add(new EndpointTestResult(endpoint.Name, endpoint.Url, false, ex.Message));
                LauncherLog.Error("Endpoint test hatasi: " + endpoint.Url, ex);
            }
        }

        return results;
    }

    /// <summary>
    /// Works in two passes. The first hashes each existing file and keeps only those missing or
    /// mismatched, so progress totals cover just the bytes to fetch. The second writes each
    /// required file, reading Url from disk when it names an existing file and over HTTP otherwise,
    /// then verifies its SHA-256. GetSafeTargetPath throws for any entry that resolves outside
    /// RootDir.
    /// </summary>
    public async Task InstallOrUpdateAsync(
        ClientManifest manifest,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(RootDir);

        var required = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            var path = GetSafeTargetPath(file.Path);
            // Short-circuit evaluation means a missing file is never opened for hashing.
            if (!File.Exists(path) || !await MatchesHashAsync(path, file.Sha256, cancellationToken))
            {
                required.Add(file);
            }
        }

        // Negative declared sizes count as 0. For example, sizes 300, -5 and 700 give a total of
        // 1000.
        var totalBytes = required.Sum(f => Math.Max(0, f.Size));
        long completedBytes = 0;

        foreach (var file in required)
        {
            // Cancellation is checked between files; within a file, the copy loop observes the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            var target = GetSafeTargetPath(file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // File.Create truncates any existing copy before new bytes arrive. A failed or
            // cancelled transfer leaves a partial file that the next run's hash check marks for
            // download again.
            await using (var destination = File.Create(target))
            {
                if (File.Exists(file.Url))
                {
                    await using var source = File.OpenRead(file.Url);
                    await CopyWithProgressAsync(source, destination, file.Path, completedBytes, totalBytes, progress, cancellationToken);
                }
                else
                {
                    var url = NormalizeLauncherUrl(file.Url);
                    using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await CopyWithProgressAsync(source, destination, file.Path, completedBytes, totalBytes, progress, cancellationToken);
                }
            }

            // Advances by the manifest's declared size, not the bytes actually read. The next
            // file's progress starts from this declared running total.
            completedBytes += file.Size;
            // The hash is checked after the destination stream is closed. A mismatch aborts the
            // whole update, and files written before it stay replaced.
            if (!await MatchesHashAsync(target, file.Sha256, cancellationToken))
            {
                LauncherLog.Error("SHA256 dogrulamasi basarisiz: " + file.Path);
                throw new InvalidOperationException(file.Path + " dosyasinin SHA256 dogrulamasi basarisiz.");
            }
        }

        // A final 100 percent report is sent even when no file was required, in which case
        // totalBytes is 0.
        progress.Report(new DownloadProgress("Guncel", totalBytes, totalBytes, 100));
    }

    /// <summary>
    /// Copies in 128 KiB chunks and reports after each write, offset by completedBytes so a
    /// multi-file job shows one running total. For example, completedBytes 500 with 250 bytes read
    /// so far and totalBytes 1000 reports 750 bytes and 75 percent. A total of 0 or less reports
    /// 100 percent, and the percentage exceeds 100 if more bytes arrive than announced.
    /// </summary>
    private static async Task CopyWithProgressAsync(
        Stream source,
        Stream destination,
        string fileName,
        long completedBytes,
        long totalBytes,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[128 * 1024];
        long fileDownloaded = 0;

        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            fileDownloaded += read;
            var downloaded = completedBytes + fileDownloaded;
            var percent = totalBytes <= 0 ? 100.0 : downloaded * 100.0 / totalBytes;
            progress.Report(new DownloadProgress(fileName, downloaded, totalBytes, percent));
        }
    }

    /// <summary>
    /// Java must be ready before the installer runs. The installer's result is kept in _launchInfo
    /// for StartMinecraft.
    /// </summary>
    public async Task EnsureMinecraftRuntimeAsync(
        LauncherConfig config,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        await EnsureJavaRuntimeAsync(config, progress, cancellationToken);
        var installer = new MinecraftRuntimeInstaller(_http, _jsonOptions, RootDir);
        _launchInfo = await installer.EnsureAsync(config, progress, cancellationToken);
    }


    /// <summary>
    /// Posts username, password and rememberMe as JSON to login.php. The HTTP status is not
    /// checked, so an error response with a JSON body comes back as a normal result. Only
    /// connection or parsing failures throw, wrapped in InvalidOperationException.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LauncherConfig config, string username, string password, bool rememberMe)
    {
        try
        {
            LauncherLog.Info("Login API istegi: " + username);
            var payload = JsonSerializer.Serialize(new
            {
                username,
                password,
                rememberMe
            });

            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(config.ApiBaseUrl.TrimEnd('/') + "/login.php", content);
            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<LoginResponse>(json, _jsonOptions) ?? new LoginResponse();
            // A reply that sets only Status to success, in any casing, also counts as successful.
            result.Success = result.Success || string.Equals(result.Status, "success", StringComparison.OrdinalIgnoreCase);
            if (!result.Success)
            {
                LauncherLog.Warn("Login basarisiz: " + username + " HTTP " + (int)response.StatusCode + " message=" + result.Message);
            }
            return result;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Login API hatasi.", ex);
            throw new InvalidOperationException("Giris sunucusuna baglanilamadi.", ex);
        }
    }

    /// <summary>
    /// Sends the token as a Bearer header to check-token.php. Any failure, including a non-JSON
    /// body, returns Success and Valid both false instead of throwing.
    /// </summary>
    public async Task<TokenCheckResponse> CheckTokenAsync(LauncherConfig config, string token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, config.ApiBaseUrl.TrimEnd('/') + "/check-token.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<TokenCheckResponse>(json, _jsonOptions) ?? new TokenCheckResponse();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Token kontrol hatasi.", ex);
            return new TokenCheckResponse { Success = false, Valid = false };
        }
    }

    /// <summary>
    /// Best effort: a blank token sends nothing, and a failed request is only logged.
    /// </summary>
    public async Task LogoutAsync(LauncherConfig config, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, config.ApiBaseUrl.TrimEnd('/') + "/logout.php");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request);
            LauncherLog.Info("Logout API sonucu: " + (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Logout API hatasi.", ex);
        }
    }

    /// <summary>
    /// Deletes every top-level file and folder under RootDir except an entry whose full path equals
    /// LauncherLog.LogDir, compared case-insensitively. Only top-level entries are compared, so a
    /// log folder nested deeper is deleted along with its parent.
    /// </summary>
    public void ResetInstallData()
    {
        Directory.CreateDirectory(RootDir);
        LauncherLog.Warn("Temiz kurulum modu baslatildi.");

        foreach (var item in Directory.EnumerateFileSystemEntries(RootDir))
        {
            if (string.Equals(Path.GetFullPath(item), Path.GetFullPath(LauncherLog.LogDir), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (Directory.Exists(item))
            {
                Directory.Delete(item, true);
            }
            else if (File.Exists(item))
            {
                File.Delete(item);
            }
        }
    }

    /// <summary>
    /// Refuses to start while a locked PID is still alive, or before EnsureMinecraftRuntimeAsync
    /// has set _launchInfo. The command line is JVM options, -cp, the main class and game options,
    /// ending with --quickPlayMultiplayer and the server address. After launch the PID goes to the
    /// lock file, and an Exited handler removes it when that process ends.
    /// </summary>
    public Process? StartMinecraft(LauncherConfig config, string username, string token, int memoryMb = 4096)
    {
        if (IsMinecraftClientRunning(out var existingPid))
        {
            throw new InvalidOperationException("PrivirenMC client zaten acik. PID=" + existingPid);
        }

        if (_launchInfo is null)
        {
            throw new InvalidOperationException("Minecraft runtime henuz hazirlanmadi.");
        }

        var java = ResolveJava(config);
        var mods = Path.Combine(RootDir, "mods");
        Directory.CreateDirectory(mods);
        // Rewrites options.txt before every launch, so the forced keys hold even if the player
        // changed them.
        EnsureMinecraftOptions(config);
        var classpath = BuildClasspath(_launchInfo);
        // BuildClasspath keeps only existing files, so an empty list means neither libraries nor
        // the client jar are installed.
        if (classpath.Count == 0)
        {
            throw new FileNotFoundException("Minecraft/Fabric classpath dosyalari bulunamadi.");
        }

        var placeholders = BuildPlaceholders(config, username, token, classpath, _launchInfo);
        // Falls back to the Fabric Knot client entry point when the Fabric profile names no main
        // class.
        var mainClass = string.IsNullOrWhiteSpace(_launchInfo.Fabric.MainClass)
            ? "net.fabricmc.loader.impl.launch.knot.KnotClient"
            : _launchInfo.Fabric.MainClass;

        // Heap size is clamped to between 2048 and 16384 MB. For example, 1024 gives -Xmx2048M and
        // 32000 gives -Xmx16384M.
        var argsList = new List<string>
        {
            $"-Xmx{Math.Clamp(memoryMb, 2048, 16384)}M"
        };

        // Vanilla JVM arguments come before Fabric ones, and the launcher's own -D properties
        // follow both.
        argsList.AddRange(ResolveArguments(_launchInfo.Vanilla.Arguments?.Jvm, placeholders));
        argsList.AddRange(ResolveArguments(_launchInfo.Fabric.Arguments?.Jvm, placeholders));
        argsList.Add("-Drithiamc.server=" + config.ServerAddress);
        argsList.Add("-Drithiamc.launcherToken=" + token);
        argsList.Add("-Djava.library.path=" + Path.Combine(RootDir, "natives", config.MinecraftVersion));
        argsList.Add("-cp");
        argsList.Add(string.Join(Path.PathSeparator, classpath));
        argsList.Add(mainClass);
        // Template quick play options, and any argument still holding an unresolved ${...}, are
        // dropped here. The only quick play target is therefore the one appended next.
        argsList.AddRange(FilterGameArguments(ResolveArguments(_launchInfo.Vanilla.Arguments?.Game, placeholders)));
        argsList.AddRange(FilterGameArguments(ResolveArguments(_launchInfo.Fabric.Arguments?.Game, placeholders)));
        argsList.Add("--quickPlayMultiplayer");
        argsList.Add(config.ServerAddress);

        var psi = new ProcessStartInfo
        {
            FileName = java,
            Arguments = string.Join(' ', argsList.Select(EscapeArg)),
            WorkingDirectory = RootDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // The token appears in a -D property, so it is masked before the command is logged.
        LauncherLog.Info("Minecraft launch command: " + psi.FileName + " " + RedactToken(psi.Arguments));
        var process = Process.Start(psi)!;
        // The lock is written once the process exists and is cleared from the Exited handler.
        // ClearClientLock compares the PID, so an earlier process exiting does not remove a later
        // launch's lock.
        WriteClientLock(process.Id);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            ClearClientLock(process.Id);
            LauncherLog.Info("Minecraft process cikti. PID=" + process.Id + " ExitCode=" + process.ExitCode);
        };
        return process;
    }

    /// <summary>
    /// A missing, unparsable or non-positive lock entry, a PID with no process behind it, or any
    /// error counts as not running, and an existing lock file is deleted in those cases. True is
    /// returned, with pid set, only when a process with the recorded PID is still alive.
    /// </summary>
    public bool IsMinecraftClientRunning(out int pid)
    {
        pid = 0;
        try
        {
            if (!File.Exists(ClientLockPath))
            {
                return false;
            }

            if (!int.TryParse(File.ReadAllText(ClientLockPath).Trim(), out pid) || pid <= 0)
            {
                File.Delete(ClientLockPath);
                return false;
            }

            // GetProcessById throws ArgumentException when no process has this ID, and the first
            // catch handles that quietly.
            var running = Process.GetProcessById(pid);
            if (running.HasExited)
            {
                File.Delete(ClientLockPath);
                return false;
            }

            LauncherLog.Info("PrivirenMC client zaten acik. PID=" + pid);
            return true;
        }
        catch (ArgumentException)
        {
            TryDeleteClientLock();
            pid = 0;
            return false;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Client lock kontrolu yapilamadi.", ex);
            TryDeleteClientLock();
            pid = 0;
            return false;
        }
    }

    /// <summary>
    /// Failures are only logged, so the launch still succeeds without a lock, and a later launch is
    /// then not blocked by it.
    /// </summary>
    private void WriteClientLock(int pid)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ClientLockPath)!);
            File.WriteAllText(ClientLockPath, pid.ToString());
            LauncherLog.Info("Client lock yazildi. PID=" + pid);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Client lock yazilamadi.", ex);
        }
    }

    /// <summary>
    /// Deletes the lock only while it still holds this PID.
    /// </summary>
    private void ClearClientLock(int pid)
    {
        try
        {
            if (!File.Exists(ClientLockPath))
            {
                return;
            }

            if (int.TryParse(File.ReadAllText(ClientLockPath).Trim(), out var lockedPid) && lockedPid == pid)
            {
                File.Delete(ClientLockPath);
                LauncherLog.Info("Client lock temizlendi. PID=" + pid);
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Client lock temizlenemedi.", ex);
        }
    }

    /// <summary>
    /// Used from the catch paths of IsMinecraftClientRunning, where a further error must not
    /// escape, so exceptions are swallowed.
    /// </summary>
    private void TryDeleteClientLock()
    {
        try
        {
            if (File.Exists(ClientLockPath))
            {
                File.Delete(ClientLockPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Swallows errors so that cleanup in failure paths cannot replace the exception being thrown.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only ApiBaseUrl and ClientManifestUrl fall back to LauncherSettings defaults, and only when
    /// they are null. A whitespace value comes back unchanged from NormalizeLauncherUrl and is
    /// kept. Absent background URLs stay null, which DownloadThemeAssetAsync turns into a null
    /// path.
    /// </summary>
    private static void NormalizeLauncherUrls(LauncherConfig config)
    {
        config.ApiBaseUrl = NormalizeLauncherUrl(config.ApiBaseUrl) ?? LauncherSettings.ApiBaseUrl;
        config.ClientManifestUrl = NormalizeLauncherUrl(config.ClientManifestUrl) ?? LauncherSettings.ClientManifestUrl;
        config.SplashBackgroundUrl = NormalizeLauncherUrl(config.SplashBackgroundUrl);
        config.LoginBackgroundUrl = NormalizeLauncherUrl(config.LoginBackgroundUrl);
        config.LauncherBackgroundUrl = NormalizeLauncherUrl(config.LauncherBackgroundUrl);
    }

    /// <summary>
    /// Replaces the legacy prefix wherever it occurs, ignoring case, so LegacyLauncherBaseUrl
    /// followed by /manifest.json becomes CurrentLauncherBaseUrl followed by /manifest.json. Null
    /// or whitespace input is returned as it is.
    /// </summary>
    private static string? NormalizeLauncherUrl(string? url)
    {
        return string.IsNullOrWhiteSpace(url)
            ? url
            : url.Replace(LegacyLauncherBaseUrl, CurrentLauncherBaseUrl, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the token property with either a double-quoted value or a run of non-space
    /// characters, and replaces that value with &lt;redacted&gt;.
    /// </summary>
    private static string RedactToken(string value)
    {
        return Regex.Replace(value, @"-Drithiamc\.launcherToken=(?:""[^""]*""|\S+)", "-Drithiamc.launcherToken=<redacted>");
    }


    /// <summary>
    /// Reads an existing options.txt as key:value lines split at the first colon, so values may
    /// contain colons. Lines without a colon, or starting with one, are lost on rewrite. Four keys
    /// are forced on every launch, while guiScale, music volume and lang are set only when absent
    /// or blank. A new file starts with a fixed version entry.
    /// </summary>
    private void EnsureMinecraftOptions(LauncherConfig config)
    {
        var optionsPath = Path.Combine(RootDir, "options.txt");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(optionsPath))
        {
            foreach (var line in File.ReadAllLines(optionsPath))
            {
                var idx = line.IndexOf(':');
                if (idx > 0)
                {
                    values[line[..idx]] = line[(idx + 1)..];
                }
            }
        }
        else
        {
            values["version"] = "3955";
        }

        values["onboardAccessibility"] = "false";
        values["skipMultiplayerWarning"] = "true";
        values["joinedFirstServer"] = "true";
        values["lastServer"] = config.ServerAddress;
        SetDefaultOption(values, "guiScale", "2");
        SetDefaultOption(values, "soundCategory_music", "0.0");
        SetDefaultOption(values, "lang", "tr_tr");

        Directory.CreateDirectory(RootDir);
        File.WriteAllLines(optionsPath, values.Select(pair => pair.Key + ":" + pair.Value));
        LauncherLog.Info("Minecraft options hazirlandi: varsayilan gui scale, muzik ve dil kontrol edildi.");
    }

    /// <summary>
    /// Keeps a player's non-blank value. An existing guiScale:4 stays 4, while a guiScale line with
    /// nothing after the colon becomes 2.
    /// </summary>
    private static void SetDefaultOption(Dictionary<string, string> values, string key, string value)
    {
        if (!values.ContainsKey(key) || string.IsNullOrWhiteSpace(values[key]))
        {
            values[key] = value;
        }
    }

    /// <summary>
    /// Order is vanilla libraries, then Fabric libraries, then the client jar. Missing files are
    /// dropped, and duplicates are removed case-insensitively, keeping the first position.
    /// </summary>
    private List<string> BuildClasspath(MinecraftLaunchInfo launchInfo)
    {
        var entries = new List<string>();
        AddLibraryArtifacts(launchInfo.Vanilla.Libraries, entries);
        AddLibraryArtifacts(launchInfo.Fabric.Libraries, entries);

        // The client jar is expected at versions\<id>\<id>.jar under RootDir.
        var clientJar = Path.Combine(RootDir, "versions", launchInfo.Vanilla.Id, launchInfo.Vanilla.Id + ".jar");
        if (File.Exists(clientJar))
        {
            entries.Add(clientJar);
        }

        return entries
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Uses the explicit download artifact path when present, and otherwise derives a Maven-layout
    /// path from the library name. A library with neither adds nothing. Existence is not checked
    /// here; BuildClasspath filters missing files afterwards.
    /// </summary>
    private void AddLibraryArtifacts(IEnumerable<MinecraftLibrary> libraries, List<string> classpath)
    {
        foreach (var library in libraries)
        {
            if (library.Downloads?.Artifact?.Path is { Length: > 0 } artifactPath)
            {
                classpath.Add(Path.Combine(RootDir, "libraries", artifactPath.Replace('/', Path.DirectorySeparatorChar)));
                continue;
            }

            if (TryBuildMavenPath(library, out var mavenPath))
            {
                classpath.Add(Path.Combine(RootDir, "libraries", mavenPath.Replace('/', Path.DirectorySeparatorChar)));
            }
        }
    }

    /// <summary>
    /// Builds group/artifact/version/artifact-version[-classifier].jar from a colon-separated
    /// coordinate. For example, org.sample:util:2.0:natives gives
    /// org/sample/util/2.0/util-2.0-natives.jar. Fewer than three parts returns false with an empty
    /// path, and parts beyond the fourth are ignored.
    /// </summary>
    private static bool TryBuildMavenPath(MinecraftLibrary library, out string path)
    {
        path = "";
        var parts = library.Name.Split(':');
        if (parts.Length < 3)
        {
            return false;
        }

        var group = parts[0].Replace('.', '/');
        var artifact = parts[1];
        var version = parts[2];
        var classifier = parts.Length >= 4 ? "-" + parts[3] : "";
        path = group + "/" + artifact + "/" + version + "/" + artifact + "-" + version + classifier + ".jar";
        return true;
    }

    /// <summary>
    /// Values substituted into ${name} tokens of the argument templates. The UUID is derived
    /// offline from the username and the access token is a fixed 0, so the token parameter reaches
    /// the game only through the -D property added in StartMinecraft. The assets index falls back
    /// to MinecraftVersion, and quick play entries other than multiplayer are empty.
    /// </summary>
    private Dictionary<string, string> BuildPlaceholders(
        LauncherConfig config,
        string username,
        string token,
        List<string> classpath,
        MinecraftLaunchInfo launchInfo)
    {
        var uuid = OfflineUuid(username);
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["auth_player_name"] = username,
            ["version_name"] = "fabric-loader-" + MinecraftRuntimeInstaller.FabricLoaderVersion + "-" + config.MinecraftVersion,
            ["game_directory"] = RootDir,
            ["assets_root"] = Path.Combine(RootDir, "assets"),
            ["assets_index_name"] = string.IsNullOrWhiteSpace(launchInfo.Vanilla.Assets) ? config.MinecraftVersion : launchInfo.Vanilla.Assets,
            ["auth_uuid"] = uuid,
            ["auth_access_token"] = "0",
            ["clientid"] = "rithiamc",
            ["auth_xuid"] = "0",
            ["user_type"] = "msa",
            ["version_type"] = "PrivirenMC",
            ["natives_directory"] = Path.Combine(RootDir, "natives", config.MinecraftVersion),
            ["launcher_name"] = "DraveNor",
            ["launcher_version"] = "1.0.0",
            ["classpath"] = string.Join(Path.PathSeparator, classpath),
            ["resolution_width"] = "1280",
            ["resolution_height"] = "720",
            ["quickPlayPath"] = "",
            ["quickPlaySingleplayer"] = "",
            ["quickPlayMultiplayer"] = config.ServerAddress,
            ["quickPlayRealms"] = ""
        };
    }

    /// <summary>
    /// Drops each quick play option together with the value after it, plus any argument that still
    /// contains ${ after substitution. For example, --quickPlayMultiplayer, host, --width, 1280
    /// becomes --width, 1280.
    /// </summary>
    private static List<string> FilterGameArguments(List<string> args)
    {
        var filtered = new List<string>();
        var skipNext = false;
        var quickPlayOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "--quickPlayPath",
            "--quickPlaySingleplayer",
            "--quickPlayMultiplayer",
            "--quickPlayRealms"
        };

        foreach (var arg in args)
        {
            if (skipNext)
            {
                skipNext = false;
                continue;
            }

            if (quickPlayOptions.Contains(arg))
            {
                skipNext = true;
                continue;
            }

            if (arg.Contains("${", StringComparison.Ordinal))
            {
                continue;
            }

            filtered.Add(arg);
        }

        return filtered;
    }

    /// <summary>
    /// Plain strings are substituted directly. An object is used only when RulesAllow passes and
    /// its value is a string or an array; non-string array items are skipped. Other element kinds,
    /// and objects without a value, produce nothing.
    /// </summary>
    private static List<string> ResolveArguments(List<JsonElement>? elements, Dictionary<string, string> placeholders)
    {
        if (elements is null || elements.Count == 0)
        {
            return new List<string>();
        }

        var output = new List<string>();
        foreach (var element in elements)
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                output.Add(ReplacePlaceholders(element.GetString() ?? "", placeholders));
                continue;
            }

            if (element.ValueKind == JsonValueKind.Object && RulesAllow(element) && element.TryGetProperty("value", out var value))
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    output.Add(ReplacePlaceholders(value.GetString() ?? "", placeholders));
                }
                else if (value.ValueKind == JsonValueKind.Array)
                {
                    foreach (var nested in value.EnumerateArray())
                    {
                        if (nested.ValueKind == JsonValueKind.String)
                        {
                            output.Add(ReplacePlaceholders(nested.GetString() ?? "", placeholders));
                        }
                    }
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Without a rules array the argument is allowed. Otherwise the result starts as disallowed,
    /// and each rule that matches overwrites it with its own action, so the last matching rule
    /// decides. For example, an allow rule followed by a disallow rule for os osx stays allowed,
    /// because only windows matches.
    /// </summary>
    private static bool RulesAllow(JsonElement element)
    {
        if (!element.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array)
        {
            return true;
        }

        var allowed = false;
        foreach (var rule in rules.EnumerateArray())
        {
            // A rule without an action, or with any action other than allow, disallows when it
            // matches.
            var action = rule.TryGetProperty("action", out var actionEl) ? actionEl.GetString() : "";
            var ruleMatches = true;
            // Only the os name is checked, and only windows matches. An os object without a name
            // leaves the rule matching.
            if (rule.TryGetProperty("os", out var os) && os.ValueKind == JsonValueKind.Object && os.TryGetProperty("name", out var name))
            {
                ruleMatches = string.Equals(name.GetString(), "windows", StringComparison.OrdinalIgnoreCase);
            }

            // Each feature must be true exactly when it is has_custom_resolution, so that feature
            // alone is treated as enabled. For example, is_demo_user true makes the rule fail,
            // while has_custom_resolution true keeps it matching.
            if (rule.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Object)
            {
                foreach (var feature in features.EnumerateObject())
                {
                    ruleMatches &= (feature.Value.ValueKind == JsonValueKind.True) == (feature.Name == "has_custom_resolution");
                }
            }

            if (ruleMatches)
            {
                allowed = string.Equals(action, "allow", StringComparison.OrdinalIgnoreCase);
            }
        }

        return allowed;
    }

    /// <summary>
    /// Plain text replacement for every key, so any unknown ${name} stays in place. For game
    /// arguments, FilterGameArguments later drops those. The template text must match the key's
    /// casing, because string.Replace here is case-sensitive.
    /// </summary>
    private static string ReplacePlaceholders(string value, Dictionary<string, string> placeholders)
    {
        foreach (var item in placeholders)
        {
            value = value.Replace("${" + item.Key + "}", item.Value);
        }

        return value;
    }

    /// <summary>
    /// Converts both slash kinds to the platform separator and resolves the full path. A result
    /// that does not begin with RootDir's full path, such as one from ../outside.txt, throws
    /// instead of returning.
    /// </summary>
    private string GetSafeTargetPath(string relativePath)
    {
        var safeRelative = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var combined = Path.GetFullPath(Path.Combine(RootDir, safeRelative));
        var root = Path.GetFullPath(RootDir);
        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Manifest path guvenli degil: " + relativePath);
        }

        return combined;
    }

    /// <summary>
    /// A blank expected hash counts as a mismatch. The computed digest is compared as hex text
    /// ignoring case, so upper- and lower-case manifest hashes both work.
    /// </summary>
    private static async Task<bool> MatchesHashAsync(string path, string expectedSha256, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the runtime under RootDir, then config.JavaPath, and downloads a zip only when neither
    /// reaches Java 21. The archive is extracted to a scratch folder, the folder holding
    /// bin\javaw.exe is moved to a .new staging path and version-checked, and only then replaces
    /// the existing runtime. The zip and scratch folder are removed whatever the outcome, and any
    /// failure surfaces as InvalidOperationException.
    /// </summary>
    private async Task EnsureJavaRuntimeAsync(
        LauncherConfig config,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        var bundledJava = GetBundledJavawPath();
        if (IsUsableJava(bundledJava, out var bundledMajor))
        {
            LauncherLog.Info("Java runtime hazir: " + bundledJava + " (major=" + bundledMajor + ")");
            progress.Report(new("Java 21 runtime hazir", 1, 1, 100));
            return;
        }

        if (!string.IsNullOrWhiteSpace(config.JavaPath) && File.Exists(config.JavaPath) && IsUsableJava(config.JavaPath, out var configMajor))
        {
            LauncherLog.Info("Config Java runtime kullanilabilir: " + config.JavaPath + " (major=" + configMajor + ")");
            progress.Report(new("Java 21 runtime hazir", 1, 1, 100));
            return;
        }

        var runtimeRoot = GetBundledJavaRoot();
        var launcherRuntimeDir = Path.GetDirectoryName(runtimeRoot)!;
        var downloadDir = Path.Combine(launcherRuntimeDir, "downloads");
        var extractDir = Path.Combine(launcherRuntimeDir, "jdk21_extract");
        var zipPath = Path.Combine(downloadDir, "jdk21.zip");
        Directory.CreateDirectory(downloadDir);
        Directory.CreateDirectory(launcherRuntimeDir);

        try
        {
            LauncherLog.Info("Java 21 runtime indiriliyor: " + JavaRuntimeDownloadUrl);
            using (var response = await _http.GetAsync(JavaRuntimeDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
                await using (var destination = File.Create(zipPath))
                {
                    await CopyWithProgressAsync(source, destination, "Java 21 runtime indiriliyor", 0, total, progress, cancellationToken);
                }
            }

            // Any leftover extract folder is removed so extraction starts from an empty directory.
            if (Directory.Exists(extractDir))
            {
                Directory.Delete(extractDir, true);
            }

            Directory.CreateDirectory(extractDir);
            progress.Report(new("Java 21 runtime kuruluyor", 0, 1, 0));
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir, true);

            // Takes the first javaw.exe that sits in a bin folder at any depth, so archives with a
            // versioned top-level folder also work.
            var extractedJavaw = Directory.EnumerateFiles(extractDir, "javaw.exe", SearchOption.AllDirectories)
                .FirstOrDefault(path => path.EndsWith(Path.Combine("bin", "javaw.exe"), StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(extractedJavaw))
            {
                throw new FileNotFoundException("Indirilen Java paketinde javaw.exe bulunamadi.");
            }

            // The runtime root is the parent of bin; for example, extract\somejdk\bin\javaw.exe
            // gives extract\somejdk.
            var extractedRuntimeRoot = Directory.GetParent(Path.GetDirectoryName(extractedJavaw)!)!.FullName;
            var stagingRuntimeRoot = runtimeRoot + ".new";
            if (Directory.Exists(stagingRuntimeRoot))
            {
                Directory.Delete(stagingRuntimeRoot, true);
            }

            // Staging keeps the current runtime in place until the new one passes the version
            // check below.
            Directory.Move(extractedRuntimeRoot, stagingRuntimeRoot);
            var stagingJavaw = Path.Combine(stagingRuntimeRoot, "bin", "javaw.exe");
            if (!IsUsableJava(stagingJavaw, out var stagingMajor))
            {
                throw new InvalidOperationException("Indirilen Java runtime uygun degil. Bulunan major=" + stagingMajor);
            }

            if (Directory.Exists(runtimeRoot))
            {
                Directory.Delete(runtimeRoot, true);
            }

            Directory.Move(stagingRuntimeRoot, runtimeRoot);
            progress.Report(new("Java 21 runtime hazir", 1, 1, 100));
            LauncherLog.Info("Java 21 runtime kuruldu: " + bundledJava);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Java 21 runtime hazirlanamadi.", ex);
            throw new InvalidOperationException("PrivirenMC Client icin Java 21 hazirlanamadi. Internet baglantinizi kontrol edip launcheri tekrar acin.", ex);
        }
        finally
        {
            TryDeleteFile(zipPath);
            if (Directory.Exists(extractDir))
            {
                try { Directory.Delete(extractDir, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Search order is config.JavaPath (switched to javaw.exe when it names java.exe), the runtime
    /// under RootDir, a jdk21 runtime under LocalApplicationData, a fixed path under the user
    /// profile, then javaw.exe and java.exe looked up on PATH. Each candidate is started once with
    /// -version, so several processes may run before this returns or throws.
    /// </summary>
    private string ResolveJava(LauncherConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.JavaPath) && File.Exists(config.JavaPath) && IsUsableJava(config.JavaPath, out _))
        {
            return PreferJavaw(config.JavaPath);
        }

        var bundled = GetBundledJavawPath();
        if (IsUsableJava(bundled, out _))
        {
            return bundled;
        }

        var local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ".rithiamc",
            "launcher",
            "runtime",
            "jdk21",
            "bin",
            "javaw.exe");

        if (IsUsableJava(local, out _))
        {
            return local;
        }

        var fallbackJava = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".antigravity",
            "extensions",
            "redhat.java-1.54.0-win32-x64",
            "jre",
            "21.0.10-win32-x86_64",
            "bin",
            "javaw.exe");
        if (IsUsableJava(fallbackJava, out _))
        {
            return fallbackJava;
        }

        if (IsUsableJava("javaw.exe", out _))
        {
            return "javaw.exe";
        }

        if (IsUsableJava("java.exe", out _))
        {
            return "java.exe";
        }

        throw new InvalidOperationException("PrivirenMC Client Java 21 gerektiriyor. Launcher Java 21 runtime bulamadi.");
    }

    private string GetBundledJavaRoot()
    {
        return Path.Combine(RootDir, "launcher", "runtime", "jdk21");
    }

    private string GetBundledJavawPath()
    {
        return Path.Combine(GetBundledJavaRoot(), "bin", "javaw.exe");
    }

    /// <summary>
    /// Any failure to run or parse gives major 0, so an unreachable path simply counts as unusable.
    /// </summary>
    private static bool IsUsableJava(string javaPath, out int majorVersion)
    {
        majorVersion = GetJavaMajorVersion(javaPath);
        return majorVersion >= RequiredJavaMajorVersion;
    }

    /// <summary>
    /// Runs the executable with -version and combines standard error with standard output, since
    /// the version text is searched in both. It waits at most 5000 ms after reading; a timeout
    /// kills the process tree and, like an exception or a null process, yields 0.
    /// </summary>
    private static int GetJavaMajorVersion(string javaPath)
    {
        try
        {
            var executable = PreferJavaExecutableForVersion(javaPath);
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "-version",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });

            if (process is null)
            {
                return 0;
            }

            var output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return 0;
            }

            return ParseJavaMajorVersion(output);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Takes the text inside version "..." and its first dot-separated number, mapping the old 1.x
    /// scheme to x. For example, version "21.0.2" gives 21, version "1.8.0_292" gives 8, and
    /// version "17-ea" gives 0 because 17-ea is not an integer. Missing quotes also give 0.
    /// </summary>
    private static int ParseJavaMajorVersion(string output)
    {
        var marker = "version \"";
        var start = output.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return 0;
        }

        start += marker.Length;
        var end = output.IndexOf('"', start);
        if (end <= start)
        {
            return 0;
        }

        var value = output[start..end];
        var first = value.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (!int.TryParse(first, out var major))
        {
            return 0;
        }

        if (major == 1)
        {
            var second = value.Split('.', StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault();
            return int.TryParse(second, out var legacyMajor) ? legacyMajor : 0;
        }

        return major;
    }

    /// <summary>
    /// For version probing, a javaw.exe path is swapped for java.exe in the same folder when that
    /// file exists. A bare javaw.exe with no folder becomes java.exe, left to PATH lookup.
    /// </summary>
    private static string PreferJavaExecutableForVersion(string javaPath)
    {
        if (string.Equals(Path.GetFileName(javaPath), "javaw.exe", StringComparison.OrdinalIgnoreCase))
        {
            var directory = Path.GetDirectoryName(javaPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return "java.exe";
            }

            var java = Path.Combine(directory, "java.exe");
            return File.Exists(java) ? java : javaPath;
        }

        return javaPath;
    }

    /// <summary>
    /// The reverse swap, used for launching: java.exe becomes a sibling javaw.exe when present, and
    /// any other file name is returned unchanged.
    /// </summary>
    private static string PreferJavaw(string javaPath)
    {
        if (!string.Equals(Path.GetFileName(javaPath), "java.exe", StringComparison.OrdinalIgnoreCase))
        {
            return javaPath;
        }

        var javaw = Path.Combine(Path.GetDirectoryName(javaPath) ?? "", "javaw.exe");
        return File.Exists(javaw) ? javaw : javaPath;
    }

    /// <summary>
    /// Quotes empty values and values containing whitespace or double quotes, escaping inner quotes
    /// with a backslash. For example, C:\My Games becomes "C:\My Games", while -Xmx4096M is left
    /// bare.
    /// </summary>
    private static string EscapeArg(string value)
    {
        if (value.Length > 0 && !value.Any(char.IsWhiteSpace) && !value.Contains('"'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Hashes OfflinePlayer:&lt;username&gt; with MD5, sets the version nibble to 3 and the RFC
    /// 4122 variant bits, and formats the result as 32 hex digits without dashes. The same username
    /// always yields the same value.
    /// </summary>
    private static string OfflineUuid(string username)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x30);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes).ToString("N");
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is GB, printing bytes without
    /// decimals and larger units with two. For example, 1536 gives 1.50 KB and 5 gives 5 B; the
    /// decimal separator follows the current culture.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return value.ToString(index == 0 ? "0" : "0.00") + " " + units[index];
    }
}
