/*
 * JSON-mapped launcher settings and server replies: a launcher configuration whose API and
 * manifest URLs default to LauncherSettings values, launcher update details, login and token-check
 * responses, and records that pair vanilla and Fabric version data and hold local theme image
 * paths.
 */
using System.Text.Json.Serialization;

namespace DraveNor;

public sealed record MinecraftLaunchInfo(MinecraftVersionJson Vanilla, MinecraftVersionJson Fabric);

public sealed class LauncherConfig
{
    /// <summary>
    /// Because of this initializer, a config JSON without this key keeps the LauncherSettings value
    /// instead of becoming null.
    /// </summary>
    [JsonPropertyName("apiBaseUrl")]
    public string ApiBaseUrl { get; set; } = LauncherSettings.ApiBaseUrl;

    [JsonPropertyName("clientManifestUrl")]
    public string ClientManifestUrl { get; set; } = LauncherSettings.ClientManifestUrl;

    [JsonPropertyName("serverAddress")]
    public string ServerAddress { get; set; } = "play.gameserver.example";

    [JsonPropertyName("minecraftVersion")]
    public string MinecraftVersion { get; set; } = "1.21.1";

    [JsonPropertyName("javaPath")]
    public string? JavaPath { get; set; }

    /// <summary>
    /// The three background URLs are optional and stay null when the JSON omits them.
    /// </summary>
    [JsonPropertyName("splashBackgroundUrl")]
    public string? SplashBackgroundUrl { get; set; }

    [JsonPropertyName("loginBackgroundUrl")]
    public string? LoginBackgroundUrl { get; set; }

    [JsonPropertyName("launcherBackgroundUrl")]
    public string? LauncherBackgroundUrl { get; set; }
}

public sealed class LauncherVersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("file")]
    public string File { get; set; } = "";

    /// <summary>
    /// DownloadUrl can be null, while File falls back to an empty string.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public sealed class LoginResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>
    /// A reply with no token gives an empty string here, not null.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

public sealed class TokenCheckResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("valid")]
    public bool Valid { get; set; }
}

/// <summary>
/// Any of the three paths may be null.
/// </summary>
public sealed record ThemeAssetPaths(string? SplashBackground, string? LoginBackground, string? LauncherBackground);
