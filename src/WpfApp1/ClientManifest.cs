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

public sealed record DownloadProgress(string FileName, long DownloadedBytes, long TotalBytes, double Percent);

public sealed record EndpointTestResult(string Name, string Url, bool Success, string Message);
