// Stand-in for the game portal and for the Mojang, Fabric and Java download servers that the launcher
// talks to, for running and testing it where those can't be reached. It serves the data folder beside it.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraveNor;

public static class GameServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        var tokens = new ConcurrentDictionary<string, string>();

        app.MapGet("/server/api/launcher-config.php", (HttpRequest request) => DataJson(request, Path.Combine(data, "server", "launcher-config.json")));
        app.MapPost("/server/api/login.php", (LoginRequest login) =>
        {
            var accounts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(data, "server", "accounts.json")))!;
            if (!accounts.TryGetValue(login.Username, out var password) || password != login.Password)
            {
                return Results.Json(new { success = false, status = "error", message = "Kullanici adi veya sifre hatali." }, statusCode: 401);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = login.Username;
            return Results.Json(new { success = true, status = "success", token });
        });
        app.MapGet("/server/api/check-token.php", (HttpRequest request) => Results.Json(new { success = true, valid = tokens.ContainsKey(BearerToken(request)) }));
        app.MapPost("/server/api/logout.php", (HttpRequest request) => Results.Json(new { success = true, valid = tokens.TryRemove(BearerToken(request), out _) }));
        app.MapGet("/server/api/status.php", () => Results.Json(new { status = "online" }));
        app.MapGet("/server/client/manifest.json", (HttpRequest request) =>
        {
            var root = Path.Combine(data, "server", "client", "files");
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(file =>
            {
                var path = Path.GetRelativePath(root, file).Replace('\\', '/');
                var bytes = File.ReadAllBytes(file);
                return new { path, url = $"{BaseUrl(request)}/server/client/files/{path}", sha256 = Convert.ToHexString(SHA256.HashData(bytes)), size = bytes.Length };
            });
            return Results.Json(new { files });
        });
        app.MapGet("/server/launcher/launcher-version.json", () =>
        {
            var info = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "server", "launcher", "launcher-version.json")))!;
            var bytes = File.ReadAllBytes(Path.Combine(data, "server", "launcher", (string)info["file"]!));
            info["size"] = bytes.Length;
            info["sha256"] = Convert.ToHexString(SHA256.HashData(bytes));
            return Results.Text(info.ToJsonString(), "application/json");
        });
        app.MapGet("/java/jre.zip", () =>
        {
            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(Path.Combine(data, "java"), zip);
            return Results.File(zip.ToArray(), "application/zip");
        });
        app.MapGet("/{**path}", (string path, HttpRequest request) =>
        {
            var file = Path.Combine(data, path);
            if (!File.Exists(file))
            {
                return Results.NotFound();
            }

            return file.EndsWith("json", StringComparison.Ordinal) ? DataJson(request, file) : Results.File(file);
        });
        return app;
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string BearerToken(HttpRequest request) => request.Headers.Authorization.ToString().Replace("Bearer ", "");

    private static IResult DataJson(HttpRequest request, string file) =>
        Results.Text(File.ReadAllText(file).Replace("{base}", BaseUrl(request)), "application/json");

    private sealed record LoginRequest(string Username, string Password, bool RememberMe);
}
