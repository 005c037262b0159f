using System.Text.Json.Serialization;

namespace DraveNor;

public sealed record MinecraftLaunchInfo(MinecraftVersionJson Vanilla, MinecraftVersionJson Fabric);

public sealed class LauncherConfig
{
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

    [JsonPropertyName("splashBackgroundUrl")]
    public string? SplashBackgroundUrl { get; set; }

    [JsonPropertyName("loginBackgroundUrl")]
    public string? LoginBackgroundUrl { get; set; }

    [JsonPropertyName("launcherBackgroundUrl")]
    public string? LauncherBackgroundUrl { get; set; }
}

public sealed record ThemeAssetPaths(string? SplashBackground, string? LoginBackground, string? LauncherBackground);
