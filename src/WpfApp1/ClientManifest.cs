/*
 * Data shapes mapped to JSON: a client manifest listing files by path, URL, SHA-256 hash and size,
 * plus records for reporting download progress and endpoint test results.
 */
using System.Text.Json.Serialization;

namespace DraveNor;

public sealed class ClientManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "dev";

    [JsonPropertyName("minecraftVersion")]
    public string MinecraftVersion { get; set; } = "1.21.1";

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

/// <summary>
/// Percent is meant on a 0–100 scale; the splash view model clamps it to that range.
/// </summary>
public sealed record DownloadProgress(string FileName, long DownloadedBytes, long TotalBytes, double Percent);

public sealed record EndpointTestResult(string Name, string Url, bool Success, string Message);
