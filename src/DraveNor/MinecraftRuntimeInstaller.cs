/*
 * Prepares a root directory so the game client can be launched with the Fabric loader. It fetches
 * the game version document and a Fabric profile, or falls back to cached copies of them. It then
 * collects the client jar and the libraries into one download list, checks each file against its
 * SHA1, and downloads only files that are missing or don't match. Assets and native DLLs follow.
 * EnsureAsync fixes this order, because the asset and native steps read fields of the parsed
 * version document. Every step shares the injected HttpClient, the serializer options and the root
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DraveNor;

public sealed class MinecraftRuntimeInstaller {
  /// <summary>
  /// Evaluated on every read, so the environment variable can redirect the manifest at runtime;
  /// when it is unset the built-in address is used.
  /// </summary>
  private static string MojangManifestUrl => Environment.GetEnvironmentVariable("DRAVENOR_MOJANG_MANIFEST_URL") ?? "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
  /// <summary>
  /// Used both in the profile URL and in the local profile folder name, so changing it creates a
  /// new folder and triggers a new download.
  /// </summary>
  public const string FabricLoaderVersion = "0.16.14";

  private readonly HttpClient _http;
  private readonly JsonSerializerOptions _jsonOptions;
  private readonly string _rootDir;

  /// <summary>
  /// The client, options and root are stored as given and shared by every step; rootDir is the base
  /// of the versions, libraries, assets and natives folders.
  /// </summary>
  public MinecraftRuntimeInstaller(HttpClient http, JsonSerializerOptions jsonOptions, string rootDir) {
    _http = http;
    _jsonOptions = jsonOptions;
    _rootDir = rootDir;
  }

  /// <summary>
  /// Vanilla and Fabric libraries go into one list so DownloadRuntimeFilesAsync can drop duplicate
  /// target paths before downloading. Network failures with no cache, HTTP errors and SHA1
  /// mismatches surface as exceptions to the caller.
  /// </summary>
  public async Task<MinecraftLaunchInfo> EnsureAsync(LauncherConfig config, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    Directory.CreateDirectory(_rootDir);
    var version = await EnsureMinecraftVersionAsync(config.MinecraftVersion, progress, cancellationToken);
    var fabric = await EnsureFabricProfileAsync(config.MinecraftVersion, progress, cancellationToken);
    var downloads = new List<RuntimeDownload>();
    AddClientJar(version, downloads);
    AddLibraries(version.Libraries, downloads);
    AddLibraries(fabric.Libraries, downloads);
    await DownloadRuntimeFilesAsync(downloads, "Libraries indiriliyor", progress, cancellationToken);
    await EnsureAssetsAsync(version, progress, cancellationToken);
    await ExtractNativesAsync(version, progress, cancellationToken);
    return new MinecraftLaunchInfo(version, fabric);
  }

  /// <summary>
  /// Always tries the network first and overwrites the cached json. The exception filter catches
  /// only when a cached file already exists, so a first run without network rethrows. A version id
  /// missing from the manifest also throws, and that exception is caught in the same way when a
  /// cache exists.
  /// </summary>
  private async Task<MinecraftVersionJson> EnsureMinecraftVersionAsync(string minecraftVersion, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    progress.Report(new DownloadProgress("Minecraft manifest kontrol ediliyor", 0, 1, 0));
    var versionDir = Path.Combine(_rootDir, "versions", minecraftVersion);
    Directory.CreateDirectory(versionDir);
    var versionJsonPath = Path.Combine(versionDir, $"{minecraftVersion}.json");
    try {
      var manifest = await GetJsonAsync<MojangVersionManifest>(MojangManifestUrl, cancellationToken);
      // Compared case-insensitively, so a configured id matches regardless of letter case.
      MojangManifestVersion? selected = manifest.Versions.FirstOrDefault(v => string.Equals(v.Id, minecraftVersion, StringComparison.OrdinalIgnoreCase));
      if (selected == null) throw new InvalidOperationException($"Mojang manifest icinde surum bulunamadi: {minecraftVersion}");
      var json = await _http.GetStringAsync(selected.Url, cancellationToken);
      await File.WriteAllTextAsync(versionJsonPath, json, cancellationToken);
      progress.Report(new DownloadProgress($"versions/{minecraftVersion}/{minecraftVersion}.json", 1, 1, 100));
      // A JSON literal null deserializes to null, so an empty object is returned instead; callers
      // then see no client, no libraries and no asset index.
      return JsonSerializer.Deserialize<MinecraftVersionJson>(json, _jsonOptions) ?? new MinecraftVersionJson();
    } catch (Exception ex) when (File.Exists(versionJsonPath)) {
      LauncherLog.Warn($"Mojang manifest alinamadi, mevcut Minecraft version json kullaniliyor: {ex.Message}");
      var json = await File.ReadAllTextAsync(versionJsonPath, cancellationToken);
      progress.Report(new DownloadProgress("Minecraft runtime cache kullaniliyor", 1, 1, 100));
      return JsonSerializer.Deserialize<MinecraftVersionJson>(json, _jsonOptions) ?? new MinecraftVersionJson();
    }
  }

  /// <summary>
  /// Uses the same network-first, cache-fallback pattern. With game version 1.21, the file is
  /// versions/fabric-loader-0.16.14-1.21/fabric-loader-0.16.14-1.21.json under the root.
  /// </summary>
  private async Task<MinecraftVersionJson> EnsureFabricProfileAsync(string minecraftVersion, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    var profileUrl = $"{Environment.GetEnvironmentVariable("DRAVENOR_FABRIC_META_URL") ?? "https://meta.fabricmc.net"}/v2/versions/loader/{minecraftVersion}/{FabricLoaderVersion}/profile/json";
    var profileDir = Path.Combine(_rootDir, "versions", $"fabric-loader-{FabricLoaderVersion}-{minecraftVersion}");
    Directory.CreateDirectory(profileDir);
    var profilePath = Path.Combine(profileDir, $"fabric-loader-{FabricLoaderVersion}-{minecraftVersion}.json");
    try {
      var json = await _http.GetStringAsync(profileUrl, cancellationToken);
      await File.WriteAllTextAsync(profilePath, json, cancellationToken);
      progress.Report(new DownloadProgress("Fabric loader version json", 1, 1, 100));
      return JsonSerializer.Deserialize<MinecraftVersionJson>(json, _jsonOptions) ?? new MinecraftVersionJson();
    } catch (Exception ex) when (File.Exists(profilePath)) {
      LauncherLog.Warn($"Fabric profile alinamadi, mevcut Fabric profile kullaniliyor: {ex.Message}");
      var json = await File.ReadAllTextAsync(profilePath, cancellationToken);
      progress.Report(new DownloadProgress("Fabric cache kullaniliyor", 1, 1, 100));
      return JsonSerializer.Deserialize<MinecraftVersionJson>(json, _jsonOptions) ?? new MinecraftVersionJson();
    }
  }

  /// <summary>
  /// The jar path uses the id from the parsed json, not the requested version string. Nothing is
  /// added when the json has no client entry.
  /// </summary>
  private void AddClientJar(MinecraftVersionJson version, List<RuntimeDownload> downloads) {
    if (version.Downloads.Client == null) return;
    downloads.Add(new RuntimeDownload("Minecraft client indiriliyor", version.Downloads.Client.Url, Path.Combine(_rootDir, "versions", version.Id, $"{version.Id}.jar"), version.Downloads.Client.Sha1, version.Downloads.Client.Size));
  }

  /// <summary>
  /// Libraries are filtered by their rules first. An explicit artifact with both a URL and a path
  /// is preferred. Otherwise a library that has only a repository base URL gets its path built from
  /// its Maven coordinate. Entries with neither, such as classifier-only native libraries, add
  /// nothing here.
  /// </summary>
  private void AddLibraries(IEnumerable<MinecraftLibrary> libraries, List<RuntimeDownload> downloads) {
    foreach (var library in libraries) {
      if (!IsAllowed(library.Rules)) continue;
      var artifact = library.Downloads?.Artifact;
      if (artifact != null && !string.IsNullOrEmpty(artifact.Url) && !string.IsNullOrEmpty(artifact.Path)) {
        downloads.Add(new RuntimeDownload("Libraries indiriliyor", artifact.Url, Path.Combine(_rootDir, "libraries", artifact.Path.Replace('/', Path.DirectorySeparatorChar)), artifact.Sha1, artifact.Size));
      } else if (!string.IsNullOrWhiteSpace(library.Url) && TryBuildMavenArtifact(library, out var url, out var path)) {
        downloads.Add(new RuntimeDownload("Fabric hazirlaniyor", url, Path.Combine(_rootDir, "libraries", path.Replace('/', Path.DirectorySeparatorChar)), library.Sha1, library.Size));
      }
    }
  }

  /// <summary>
  /// Maps group:artifact:version[:classifier] to the Maven layout. For example,
  /// "net.fabricmc:fabric-loader:0.16.14" with base "B/" gives path
  /// net/fabricmc/fabric-loader/0.16.14/fabric-loader-0.16.14.jar and URL "B/" plus that path.
  /// Trailing slashes are trimmed so exactly one slash joins the two. Fewer than three parts
  /// returns false with empty outputs, and parts after the fourth are ignored.
  /// </summary>
  private static bool TryBuildMavenArtifact(MinecraftLibrary library, out string url, out string path) {
    url = "";
    path = "";
    var parts = library.Name.Split(':');
    if (parts.Length < 3) return false;
    var group = parts[0].Replace('.', '/');
    var artifact = parts[1];
    var version = parts[2];
    var classifier = parts.Length >= 4 ? "-" + parts[3] : "";
    path = $"{group}/{artifact}/{version}/{artifact}-{version}{classifier}.jar";
    url = library.Url.TrimEnd('/') + "/" + path;
    return true;
  }

  /// <summary>
  /// Runs in two passes. The first keeps the first entry for each target path and drops files whose
  /// hash already matches. The second downloads the remaining files in order. The total is the sum
  /// of declared sizes, with negative sizes counted as zero, and it drives the percentage reported
  /// by DownloadFileAsync.
  /// </summary>
  private async Task DownloadRuntimeFilesAsync(List<RuntimeDownload> downloads, string status, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    var required = new List<RuntimeDownload>();
    foreach (var download in downloads.DistinctBy(d => d.TargetPath)) {
      if (!await FileMatchesSha1Async(download.TargetPath, download.Sha1, cancellationToken)) required.Add(download);
    }
    long total = required.Sum(d => Math.Max(0, d.Size));
    long completed = 0;
    foreach (var download in required) {
      await DownloadFileAsync(download.Url, download.TargetPath, download.Sha1, completed, total, $"{status}: {Path.GetFileName(download.TargetPath)}", progress, cancellationToken);
      // Adding the larger of the declared size and the on-disk length keeps the running offset
      // from stalling when a declared size is zero.
      completed += Math.Max(download.Size, new FileInfo(download.TargetPath).Exists ? new FileInfo(download.TargetPath).Length : 0);
    }
    // When nothing needs downloading, one finished report with the status text is still sent so
    // the progress display moves.
    if (required.Count == 0) progress.Report(new DownloadProgress($"{status} guncel", 1, 1, 100));
  }

  /// <summary>
  /// Returns at once when the version has no asset index. The index file is named after the
  /// version's assets id and is downloaded again only when its hash doesn't match. Each object is
  /// stored at objects/&lt;first two hash characters&gt;/&lt;hash&gt;, and the same hash serves as
  /// file name, URL path and SHA1 check; for example, hash "ab12…" goes to objects/ab/ab12….
  /// </summary>
  private async Task EnsureAssetsAsync(MinecraftVersionJson version, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    if (version.AssetIndex == null) return;
    var indexesDir = Path.Combine(_rootDir, "assets", "indexes");
    Directory.CreateDirectory(indexesDir);
    var indexPath = Path.Combine(indexesDir, $"{version.Assets}.json");
    await DownloadFileAsync(version.AssetIndex.Url, indexPath, version.AssetIndex.Sha1, 0, version.AssetIndex.Size, "Assets index indiriliyor", progress, cancellationToken);
    var assetIndex = JsonSerializer.Deserialize<AssetIndexJson>(await File.ReadAllTextAsync(indexPath, cancellationToken), _jsonOptions) ?? new AssetIndexJson();
    var required = new List<RuntimeDownload>();
    foreach (var asset in assetIndex.Objects) {
      var hash = asset.Value.Hash;
      // The two-character slice below would throw on shorter strings, so such entries are skipped.
      if (hash.Length < 2) continue;
      var target = Path.Combine(_rootDir, "assets", "objects", hash[..2], hash);
      if (await FileMatchesSha1Async(target, hash, cancellationToken)) continue;
      required.Add(new RuntimeDownload("Assets indiriliyor", $"{Environment.GetEnvironmentVariable("DRAVENOR_ASSETS_URL") ?? "https://resources.download.minecraft.net"}/{hash[..2]}/{hash}", target, hash, asset.Value.Size));
    }
    await DownloadRuntimeFilesAsync(required, "Assets indiriliyor", progress, cancellationToken);
  }

  /// <summary>
  /// Any top-level DLL in the natives folder counts as ready, and then nothing is downloaded or
  /// extracted. Otherwise Windows classifier jars are collected from vanilla libraries only. The
  /// ${arch} placeholder is replaced from the OS bitness, so "natives-windows-${arch}" becomes
  /// "natives-windows-64" on a 64-bit system.
  /// </summary>
  private async Task ExtractNativesAsync(MinecraftVersionJson version, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    var nativesDir = Path.Combine(_rootDir, "natives", version.Id);
    Directory.CreateDirectory(nativesDir);
    if (HasUsableNatives(nativesDir)) {
      progress.Report(new DownloadProgress("Natives cache kullaniliyor", 1, 1, 100));
      return;
    }

    var downloads = new List<RuntimeDownload>();
    foreach (var library in version.Libraries) {
      if (!IsAllowed(library.Rules)) continue;
      if (library.Natives == null || !library.Natives.TryGetValue("windows", out var nativeKey)) continue;
      nativeKey = nativeKey.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
      if (library.Downloads?.Classifiers == null || !library.Downloads.Classifiers.TryGetValue(nativeKey, out var nativeJar)) continue;
      var jarPath = Path.Combine(_rootDir, "libraries", nativeJar.Path.Replace('/', Path.DirectorySeparatorChar));
      downloads.Add(new RuntimeDownload("Natives indiriliyor", nativeJar.Url, jarPath, nativeJar.Sha1, nativeJar.Size));
    }
    await DownloadRuntimeFilesAsync(downloads, "Natives indiriliyor", progress, cancellationToken);
    try {
      ExtractNativeArchives(downloads, nativesDir);
    } catch (FileNotFoundException ex) when (Directory.EnumerateFiles(nativesDir, "*.dll", SearchOption.TopDirectoryOnly).Any()) {
      LauncherLog.Warn($"Native extraction icin compression assembly bulunamadi, mevcut natives cache kullaniliyor: {ex.Message}");
    }
    progress.Report(new DownloadProgress("Natives hazirlaniyor", 1, 1, 100));
  }

  /// <summary>
  /// Only the presence of one top-level DLL is checked; file contents and subfolders are not.
  /// </summary>
  private static bool HasUsableNatives(string nativesDir) {
    return Directory.Exists(nativesDir) && Directory.EnumerateFiles(nativesDir, "*.dll", SearchOption.TopDirectoryOnly).Any();
  }

  /// <summary>
  /// Jars that are not on disk are skipped. Every entry except META-INF content and directory
  /// entries is written with its relative path kept, and a later jar overwrites same-named files
  /// from an earlier one.
  /// </summary>
  private static void ExtractNativeArchives(IEnumerable<RuntimeDownload> downloads, string nativesDir) {
    foreach (var jarPath in downloads.Select(d => d.TargetPath).Where(File.Exists).Distinct()) {
      using var zip = ZipFile.OpenRead(jarPath);
      foreach (var entry in zip.Entries) {
        if (entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
        var target = Path.Combine(nativesDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        entry.ExtractToFile(target, overwrite: true);
      }
    }
  }

  /// <summary>
  /// Returns early when the target already matches. Otherwise the body is streamed into
  /// "&lt;target&gt;.download" in 256 KiB chunks, and the target is replaced only after
  /// verification. A failed or cancelled transfer therefore leaves the previous target untouched.
  /// An empty sha1 skips verification.
  /// </summary>
  private async Task DownloadFileAsync(string url, string targetPath, string sha1, long baseCompleted, long totalBytes, string label, IProgress<DownloadProgress> progress, CancellationToken cancellationToken) {
    if (await FileMatchesSha1Async(targetPath, sha1, cancellationToken)) return;
    Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
    var tempPath = targetPath + ".download";
    using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    response.EnsureSuccessStatusCode();
    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
    await using var target = File.Create(tempPath);
    var buffer = new byte[256 * 1024];
    long fileDownloaded = 0;
    int read;
    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0) {
      await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
      fileDownloaded += read;
      var completed = baseCompleted + fileDownloaded;
      // Progress is cumulative across the batch. For example, base 1000, 500 bytes read and a
      // total of 3000 give 50%. The value is capped at 100, and it is 0 when the total is unknown.
      var percent = totalBytes <= 0 ? 0 : Math.Min(100, completed * 100.0 / totalBytes);
      progress.Report(new DownloadProgress(label, completed, totalBytes, percent));
    }
    // The temp file must be closed here, before it is hashed and moved; the using declaration
    // would otherwise keep it open until the method ends.
    await target.DisposeAsync();
    if (!string.IsNullOrWhiteSpace(sha1) && !await FileMatchesSha1Async(tempPath, sha1, cancellationToken)) {
      File.Delete(tempPath);
      throw new InvalidOperationException($"SHA1 dogrulamasi basarisiz: {label}");
    }
    if (File.Exists(targetPath)) File.Delete(targetPath);
    File.Move(tempPath, targetPath);
  }

  /// <summary>
  /// A JSON literal null yields a fresh T instead of null.
  /// </summary>
  private async Task<T> GetJsonAsync<T>(string url, CancellationToken cancellationToken) where T : new() {
    var json = await _http.GetStringAsync(url, cancellationToken);
    return JsonSerializer.Deserialize<T>(json, _jsonOptions) ?? new T();
  }

  /// <summary>
  /// Rules are applied in order and the last matching rule wins. A rule without an OS matches
  /// everywhere, and only "windows" counts as a matching OS. For example, [allow, disallow
  /// os=windows] gives false, while [allow, disallow os=osx] gives true. No rules means allowed,
  /// and rules that never match mean disallowed.
  /// </summary>
  private static bool IsAllowed(List<MinecraftRule>? rules) {
    if (rules == null || rules.Count == 0) return true;
    var allowed = false;
    foreach (var rule in rules) {
      var osMatches = rule.Os?.Name == null || string.Equals(rule.Os.Name, "windows", StringComparison.OrdinalIgnoreCase);
      if (osMatches) allowed = string.Equals(rule.Action, "allow", StringComparison.OrdinalIgnoreCase);
    }
    return allowed;
  }

  /// <summary>
  /// A missing file returns false. An empty expected hash accepts any non-empty file. Otherwise the
  /// file's SHA1 is computed as uppercase hex and compared ignoring case.
  /// </summary>
  private static async Task<bool> FileMatchesSha1Async(string path, string sha1, CancellationToken cancellationToken) {
    if (!File.Exists(path)) return false;
    if (string.IsNullOrWhiteSpace(sha1)) return new FileInfo(path).Length > 0;
    await using var stream = File.OpenRead(path);
    var hash = await SHA1.HashDataAsync(stream, cancellationToken);
    return Convert.ToHexString(hash).Equals(sha1, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// One planned file: source URL, absolute destination, expected SHA1 (possibly empty) and
  /// declared size used for progress totals.
  /// </summary>
  private sealed record RuntimeDownload(string Stage, string Url, string TargetPath, string Sha1, long Size);
}
