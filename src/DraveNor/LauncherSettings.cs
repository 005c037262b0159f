/*
 * Builds every launcher endpoint from one base address, read from DRAVENOR_BASE_URL on each
 * access, with a fixed fallback when the variable is unset.
 */
namespace DraveNor;

public static class LauncherSettings
{
    public const string CurrentVersion = "1.0.68";

    public static string BaseUrl => Environment.GetEnvironmentVariable("DRAVENOR_BASE_URL") ?? "https://game-portal.example/server/";

    public static string LauncherPublicBaseUrl => BaseUrl;

    public static string ApiBaseUrl => BaseUrl.TrimEnd('/') + "/api";

    public static string LauncherConfigUrl => ApiBaseUrl + "/launcher-config.php";

    public static string ClientManifestUrl => BaseUrl.TrimEnd('/') + "/client/manifest.json";

    public static string LauncherVersionUrl => BaseUrl.TrimEnd('/') + "/launcher/launcher-version.json";
}
